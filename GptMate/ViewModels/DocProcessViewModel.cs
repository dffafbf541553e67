/*
 * Backs the page that runs a prompt against one uploaded document. The constructor stamps the
 * document with the current user id. RetrieveExistingPromptAndResult restores an earlier prompt
 * and answer from Settings.DocRequestResponseList, keyed by DocId. ProcessDoc checks the token
 * balance, sends the prompt and current model to the doc service, refreshes the balance and caches
 * the new pair under the same key. The result can then be shared as text.
 */
using System;
using GptMate.Models;
using Xamarin.Forms;
using Xamarin.Essentials;

namespace GptMate.ViewModels
{
    public class DocProcessViewModel : BaseViewModel
    {

        private string fileName;
        private string docProcessResult;
        private bool isProcessing;
        private GptDocument document;
        private string prompt;

        public Command ResultTapped { get; set; }

        public DocProcessViewModel(GptDocument doc)
        {

            ResultTapped = new Command(ResultActions);

            FileName = doc.FileName;

            Document = doc;
            // This changes the caller's GptDocument object, because the same instance is stored in
            // Document.
            Document.Userid = Settings.CurrentUser.Userid;
        }

        public string FileName
        {
            get => fileName;
            set => SetProperty(ref fileName, value);
        }

        public void RetrieveExistingPromptAndResult()
        {
            try
            {
                // The cache is created in AppViewModel.Init; if it is still null, the lookup
                // throws and the catch leaves Prompt and the result unchanged.
                if (Settings.DocRequestResponseList.ContainsKey(Document.DocId))
                {
                    var temp = Settings.DocRequestResponseList[Document.DocId];
                    Prompt = temp.Item1;
                    DocProcessResult = temp.Item2;
                }
            }
            catch (Exception)
            {
            }
        }

        internal async void ProcessDoc()
        {
            // Two balance gates apply: below 30 blocks every model, and below 50 blocks GPT-4. For
            // example, a balance of 40 passes with another model but is refused for GPT-4.
            if (Settings.CurrentUser.TotalAIToken < 30)
            {
                await Shell.Current.DisplayAlert("", Settings.IsCN ? "您的AI豆已经用完。请购买充值码进行充值。\n\n也可以分享GPT Mate以获得赠送豆, 分享方法在“我的帐户”里。"
                    : "Out of AI Tokens. Buy a recharge code or share GPT Mate for bonus AI Tokens in 'My Account'.", "OK");
                return;
            }


            if (Settings.CurrentUser.TotalAIToken < 50 && Settings.CurrentModel == "GPT-4")
            {
                await Shell.Current.DisplayAlert("", Settings.IsCN ? "您的AI豆余额不够使用GPT-4, 请购买充值码进行充值。\n\n也可以分享GPT Mate以获得赠送豆, 分享方法在“我的帐户”里。"
                    : "Not enough AI Tokens for GPT-4. Buy a recharge code or share GPT Mate for bonus AI Tokens in 'My Account'.", "OK");
                return;
            }

            IsProcessing = true;
            Document.Prompt = Prompt;
            Document.OpenAIModelName = Settings.CurrentModel;
            try
            {
                DocProcessResult = await DocService.GetDocCompletions(Document);
                Settings.CurrentUser.TotalAIToken = await UserService.GetUserTotalAIToken(Settings.CurrentUser);
                IsProcessing = false;

                // The pair is stored only after success and overwrites any earlier pair for this
                // DocId, so reopening the page restores the latest prompt and answer.
                Settings.DocRequestResponseList[Document.DocId] = new Tuple<string, string>(Document.Prompt, DocProcessResult);
            }
            catch (Exception)
            {
                // On failure the previous DocProcessResult stays shown and the cache is left
                // untouched.
                await Shell.Current.DisplayAlert("", Settings.IsCN ? "请稍后再试" : "Please try again shortly.", "OK");
            }
            // Always cleared, including after a failed request.
            IsProcessing = false;
        }

        async void ResultActions()
        {
            string action = await Shell.Current.DisplayActionSheet(null, Settings.IsCN ? "取消" : "Cancel", null, new[] { Settings.IsCN ? "分享" : "Share" });

            if (action == "Share" || action == "分享")
            {
                await Share.RequestAsync(new ShareTextRequest
                {
                    Text = DocProcessResult,
                    Title = Settings.IsCN ? "分享结果" : "Share Text",
                });
            }
        }

        public string DocProcessResult
        {
            get => docProcessResult;
            set => SetProperty(ref docProcessResult, value);
        }

        public bool IsProcessing
        {
            get => isProcessing;
            set => SetProperty(ref isProcessing, value);
        }

        public GptDocument Document
        {
            get => document;
            set => SetProperty(ref document, value);
        }

        public string Prompt
        {
            get => prompt;
            set => SetProperty(ref prompt, value);
        }

    }
}
