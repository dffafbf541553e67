/*
 * Backs an image-generation chat. GPT_GenerateImage checks the token balance, sends the question
 * with the user id to the image service, appends the returned message to ImageMessageList, asks
 * the view to scroll to the last item, and then refreshes the balance. Tapping a message offers to
 * share it: the image is downloaded from the message's Answer address into the cache and the file
 * is handed to the share sheet. The view supplies its scroll callback through setupHandler.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using GptMate.Models;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace GptMate.ViewModels
{
    public class ImageViewModel : BaseViewModel
    {
        private List<ImageMessage> messageList = new List<ImageMessage>();
        private bool isProcessing;

        public Action<int> ScrollToBottomHandler { get; set; }

        public Command MoreTapped { get; set; }

        public ImageViewModel()
        {
            MoreTapped = new Command<ImageMessage>(messageActions);
            IsProcessing = false;
        }

        public bool IsProcessing
        {
            get => isProcessing;
            set => SetProperty(ref isProcessing, value);
        }

        public List<ImageMessage> ImageMessageList
        {
            get => messageList;
            set => SetProperty(ref messageList, value);
        }

        public void setupHandler(Action<int> handler)
        {
            ScrollToBottomHandler = handler;
        }

        public async Task<ImageMessage> GPT_GenerateImage(string question)
        {
            // Image requests need at least 50 tokens. This check runs before the empty-question
            // test, so an empty question with a low balance still shows the alert.
            if (Settings.CurrentUser.TotalAIToken < 50)
            {
                await Shell.Current.DisplayAlert("", Settings.IsCN ? "您的AI豆已经用完。请购买充值码进行充值。\n\n也可以分享GPT Mate以获得赠送豆, 分享方法在“我的帐户”里。"
                   : "AI Tokens exhausted. Purchase a recharge code or share GPT Mate for bonus AI Tokens in 'My Account'.", "OK");
                return null;
            }

            // An empty question returns null without touching the list, the scroll or the balance.
            if (question.Length == 0)
                return null;

            // A copy is built and reassigned so that SetProperty sees a different List instance;
            // adding to the existing list would compare equal and raise no change.
            var temp = ImageMessageList.ToList();
            var message = new ImageMessage();

            message.Userid = Settings.CurrentUser.Userid;
            message.Question = question;
            IsProcessing = true;
            message = await ImageService.GPT_GenerateImage(message);
            IsProcessing = false;
            // A null reply is not added, but the list is still reassigned and the scroll and the
            // balance refresh still run.
            if (message != null)
                temp.Add(message);

            ImageMessageList = temp;
            // ScrollToBottomHandler must be set through setupHandler first, or this callback throws
            // on the main thread.
            MainThread.BeginInvokeOnMainThread(() => { ScrollToBottomHandler(ImageMessageList.Count - 1); });
            // The refresh runs after the scroll is queued, and the new balance goes only to the
            // user record, not to a bound property of this class.
            Settings.CurrentUser.TotalAIToken = await UserService.GetUserTotalAIToken(Settings.CurrentUser);
            return message;
        }

        async void messageActions(ImageMessage message)
        {
            string action = await Shell.Current.DisplayActionSheet(null, Settings.IsCN ? "取消" : "Cancel", null, new[] { Settings.IsCN ? "分享" : "Share" });

            if (action == "Share" || action == "分享")
            {

                byte[] bytes = null;
                using (WebClient client = new WebClient())
                {
                    try
                    {
                        // A download failure shows a retry alert and returns before any file is
                        // written.
                        bytes = await client.DownloadDataTaskAsync(message.Answer);
                    }
                    catch (Exception)
                    {
                        await Shell.Current.DisplayAlert("", Settings.IsCN ? "请稍后再试" : "Please try again shortly.", "OK");
                        return;
                    }
                }

                // A GUID name gives each share its own cache file.
                var localFilePath = Path.Combine(FileSystem.CacheDirectory, Guid.NewGuid().ToString() + ".png");
                using (var localFileStream = File.OpenWrite(localFilePath))
                {
                    await localFileStream.WriteAsync(bytes, 0, bytes.Length);
                }

                await Share.RequestAsync(new ShareFileRequest
                {
                    Title = Settings.IsCN ? "分享图片" : "Share photo",
                    File = new ShareFile(localFilePath)
                });
            }
        }

    }
}
