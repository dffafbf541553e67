/*
 * Holds a chat conversation as a list of messages. GPT checks the user's AI token balance, appends
 * the question and the completion from TextService, replaces the bound list and asks the view to
 * scroll to the newest item. On creation it shows the login page if the stored user is not logged
 * in, and it refreshes the token balance.
 */
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;

using System;
using Xamarin.Forms;
using GptMate.Models;
using Xamarin.Essentials;

namespace GptMate.ViewModels
{
	public class TextViewModel : BaseViewModel
	{
		string gptString = string.Empty;

		bool isProcessing;


		List<Message> messageList = new List<Message>();

		public Action<int> ScrollToBottomHandler { get; set; }


		/// <summary>
		/// CheckUserStatus and GetUserTotalAIToken are async void and not awaited, so both start
		/// without waiting for each other.
		/// </summary>
		public TextViewModel()
		{
			IsProcessing = false;

			MoreTapped =  new Command<Message>(messageActions);
			Settings.HasRestoredPurchases = false;
			CheckUserStatus();
			GetUserTotalAIToken();

		}

		private async void CheckUserStatus()
		{
			await Utility.RetrieveCurrentUserAsync();
			if (!Settings.CurrentUser.IsLogin)
			{
				var page = new Views.LoginPage();
				await Shell.Current.Navigation.PushModalAsync(page);
			}
		}

		private async void GetUserTotalAIToken()
		{
			var user = Settings.CurrentUser;
			var response = await UserService.GetUserTotalAIToken(user);

			user.TotalAIToken = response;
			await Utility.StoreCurrentUserAsync();
		}

		public string GptString
		{
			get => gptString;
			set => SetProperty(ref gptString, value);
		}

		public bool IsProcessing
		{
			get => isProcessing;
			set => SetProperty(ref isProcessing, value);
		}

		public List<Message> MessageList
		{
			get => messageList;
			set => SetProperty(ref messageList, value);
		}

		public Command MoreTapped { get; set; }

		public void setupHandler(Action<int> handler)
		{
			ScrollToBottomHandler = handler;
		}

		public async Task GPT(string question)
		{
			// A balance of 0 or less blocks every request. A balance of 1 to 15 still allows other
			// models but blocks GPT-4; for example, 10 tokens with GPT-4 selected stops here.
			if(Settings.CurrentUser.TotalAIToken <= 0)
            {
				await Shell.Current.DisplayAlert("", Settings.IsCN ? "您的AI豆已经用完。请购买充值码进行充值。\n\n也可以分享GPT Mate以获得赠送豆, 分享方法在“我的帐户”里。" : "AI Tokens exhausted. Purchase recharge code or share GPT Mate for bonus AI Tokens in 'My Account'.", "OK");
				return;
            }

			if (Settings.CurrentUser.TotalAIToken <= 15 && Settings.CurrentModel == "GPT-4")
			{
				await Shell.Current.DisplayAlert("", Settings.IsCN ? "您的AI豆余额不够使用GPT-4, 请购买充值码进行充值。\n\n也可以分享GPT Mate以获得赠送豆, 分享方法在“我的帐户”里。" : "Insufficient AI Tokens balance for GPT-4 usage. Purchase recharge code or share GPT Mate for bonus AI Tokens in 'My Account'.", "OK");
				return;
			}

			// Works on a copy and assigns it back, so after the reply arrives the bound property
			// receives a new list reference rather than a mutated one.
			var temp = MessageList.ToList();

			temp.Add(new Message
			{
				Role = "user",
				Content = question,
				DisplayName = "You"
			});

			IsProcessing = true;

			var response = await TextService.ChatGetCompletion(temp);


			temp.Add(response);
			MessageList = temp;
		

			IsProcessing = false;

			MainThread.BeginInvokeOnMainThread(() =>
			{
				// The handler set through setupHandler gets the index of the last message, and the
				// call is marshalled to the main thread.
				ScrollToBottomHandler(MessageList.Count - 1);

			});

			var user = Settings.CurrentUser;
			user.TotalAIToken = await UserService.GetUserTotalAIToken(Settings.CurrentUser);
		}

		public async Task AfterCompletion(string question)
        {
			var message = new Message
			{
				Question = question
			};

			await TextService.AfterCompletion(message);
        }

        private async void messageActions(Message message)
        {
			var action = await Shell.Current.DisplayActionSheet(null, Settings.IsCN ? "取消" : "Cancel", null, Settings.IsCN ? "分享" : "Share");

			if (action == "Share" || action == "分享")
			{

				var request = new ShareTextRequest
				{
					Text = message.Content,
					Title = Settings.IsCN ? "分享" : "Share"
				};


				await Share.RequestAsync(request);
			}
		}
	}

}
