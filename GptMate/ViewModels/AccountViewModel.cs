/*
 * Backs an account screen that shows a promotion link built from the current user's agent URL, a
 * QR code generated for that link, and the user's AI token balance. Commands are created lazily on
 * first access and route to handlers that share, copy, recharge and open links, with texts and
 * links chosen by Settings.IsCN. The balance is kept in both TotalTokens and
 * Settings.CurrentUser.TotalAIToken, so refresh and recharge update the two together. The balance
 * is fetched only when GetUserTotalAIToken is called; the constructor only builds the link and
 * starts the QR request.
 */
using System;
using System.IO;
using System.Net;
using System.Windows.Input;
using GptMate.Models;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace GptMate.ViewModels
{
    public class AccountViewModel : BaseViewModel
    {
        private bool isProcessing;
        private string qrImage;
        private string promoteUrl;
        private int totalTokens;
        private string rechargeCodeInput;
        private Command rechargeCommand;
        private Command copyUrlCommand;
        private Command promoteUrlTapped;
        private Command qrTapped;
        private Command rechargeLinkClicked;

        public AccountViewModel()
        {
            IsProcessing = false;
            PromoteUrl = "https://promo.example/" + Settings.CurrentUser.AgentURL;
            // PrepareQR is async void and is not awaited, so the constructor returns before
            // QRImage is set; the binding updates later when SetProperty raises the change.
            PrepareQR();
        }

        async void PrepareQR()
        {
            // ShareQRCode later downloads this string as an address, so it is expected to be a URL
            // to the image.
            QRImage = await Utility.GenerateQRCodeImage(PromoteUrl);
        }

        public bool IsProcessing
        {
            get => isProcessing;
            set => SetProperty(ref isProcessing, value);
        }

        public async void GetUserTotalAIToken()
        {
            try
            {
                IsProcessing = true;
                // A chained assignment writes the fetched balance to both the user record and the
                // bound property, and then the user is persisted.
                TotalTokens = Settings.CurrentUser.TotalAIToken = await UserService.GetUserTotalAIToken(Settings.CurrentUser);
                await Utility.StoreCurrentUserAsync();
                IsProcessing = false;
                return;
            }
            catch (Exception)
            {
            }
            // This is reached only when the fetch or the store throws; the exception is discarded
            // and the spinner is cleared.
            IsProcessing = false;
        }


        public string QRImage
        {
            get => qrImage;
            set => SetProperty(ref qrImage, value);
        }

        public string PromoteUrl
        {
            get => promoteUrl;
            set => SetProperty(ref promoteUrl, value);
        }

        public int TotalTokens
        {
            get => totalTokens;
            set => SetProperty(ref totalTokens, value);
        }

        public string RechargeCodeInput
        {
            get => rechargeCodeInput;
            set => SetProperty(ref rechargeCodeInput, value);
        }

        public ICommand RechargeCommand
        {
            // The ??= pattern builds each command once, on first read, and reuses it afterwards.
            get => rechargeCommand ??= new Command(Recharge);
        }

        public ICommand CopyUrlCommand
        {
            get => copyUrlCommand ??= new Command(CopyUrl);
        }

        public ICommand PromoteUrlTapped
        {
            get => promoteUrlTapped ??= new Command(SharePromoteUrl);
        }

        public ICommand QRTapped
        {
            get => qrTapped ??= new Command(ShareQRCode);
        }

        public ICommand RechargeLinkClicked
        {
            get => rechargeLinkClicked ??= new Command(OpenRechargeLink);
        }

        async void OpenRechargeLink()
        {
            // The link depends only on the Chinese-UI flag.
            string link = Settings.IsCN ? "https://recharge.example/gptcode/" : "https://recharge.example/gptcode_en/";
            await Launcher.OpenAsync(link);
        }

        async void ShareQRCode(object obj)
        {
            string action = await Shell.Current.DisplayActionSheet(null, Settings.IsCN ? "取消" : "Cancel", null, new[] { Settings.IsCN ? "分享" : "Share" });

            // The chosen button's text is compared in both languages, so Cancel or any other
            // result matches neither and nothing happens.
            if (action == "Share" || action == "分享")
            {

                byte[] bytes = null;
                using (WebClient client = new WebClient())
                {
                    // This is a synchronous download from the QR image address and blocks the
                    // calling thread until the bytes arrive.
                    bytes = client.DownloadData(QRImage);
                }

                // A fresh GUID name for each share means every share writes a separate cache file.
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

        async void SharePromoteUrl()
        {
            string action = await Shell.Current.DisplayActionSheet(null, Settings.IsCN ? "取消" : "Cancel", null, new[] { Settings.IsCN ? "分享" : "Share" });

            if (action == "Share" || action == "分享")
            {
                await Share.RequestAsync(new ShareTextRequest
                {
                    Text = PromoteUrl,
                    Title = Settings.IsCN ? "分享" : "Share",
                });
            }
        }

        async void CopyUrl(object obj)
        {
            await Clipboard.SetTextAsync(PromoteUrl);
            await Shell.Current.DisplayAlert("", Settings.IsCN ? "已经拷贝到剪贴板" : "Already copied to clipboard.", "OK");
            return;
        }

        async void Recharge()
        {
            // Null or empty input is rejected locally, before any service call.
            if (string.IsNullOrEmpty(RechargeCodeInput))
            {
                await Shell.Current.DisplayAlert("", Settings.IsCN ? "请输入充值码" : "Please enter the recharge code.", "OK");
                return;
            }

            try
            {
                var user = new UserModel { Userid = Settings.CurrentUser.Userid, RenewalCode = RechargeCodeInput };
                var temp = await UserService.Recharge(user);
                // The service replies with the new balance as text, or "FAILED"; only a non-empty
                // reply other than "FAILED" is parsed. For example, "1200" sets both balances to
                // 1200, while a non-numeric reply makes Convert throw, and the catch below
                // discards that.
                if (temp != "FAILED" && !string.IsNullOrEmpty(temp))
                {
                    // Unlike GetUserTotalAIToken, this path does not persist the new balance with
                    // StoreCurrentUserAsync.
                    TotalTokens = Settings.CurrentUser.TotalAIToken = Convert.ToInt32(temp);
                    await Shell.Current.DisplayAlert("", Settings.IsCN ? "充值成功！" : "Recharge successful.", "OK");
                    return;
                }
                await Shell.Current.DisplayAlert("", Settings.IsCN ? "充值失败": "Recharge failed.", "OK");
            }
            catch (Exception)
            {
            }
        }
    }
}
