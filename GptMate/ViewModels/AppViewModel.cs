/*
 * Runs app startup. It detects a Chinese UI, fetches a temporary token and a key, asks the text
 * service whether this version and build number are accepted, and then loads Azure OpenAI
 * connection settings into Settings. Failures in either network step are swallowed, which leaves
 * the related Settings values unset. An empty token or a rejected version shows an alert and ends
 * the process.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using Xamarin.Essentials;
using GptMate.Models;
using Xamarin.Forms;
using static Xamarin.Essentials.Permissions;

namespace GptMate.ViewModels
{
    public class AppViewModel : BaseViewModel
    {

        public AppViewModel()
        {
            // Init is async void, so construction returns before startup finishes and no caller
            // can await it.
            Init();
        }

        /// <summary>
        /// Order matters: IsCN is set first so the alerts in CheckVersion use the phone's language;
        /// the version check may exit the app, so settings are only loaded for an accepted version.
        /// </summary>
        public async void Init()
        {
            Settings.IsCN = CultureInfo.CurrentUICulture.Name == "zh-CN";

            await CheckVersion();
            await GetAzureOpenAISetting();

            // The per-document prompt/result cache is replaced on each Init run, only after both
            // network steps have completed.
            Settings.DocRequestResponseList = new Dictionary<string, Tuple<string, string>>();
        }


        async public Task<string> CheckVersion()
        {
            try
            {

                Settings.TempToken = await Utility.GetTempToken_GPT("ysxs");
                // The token is saved to SecureStorage before it is checked for emptiness.
                await SecureStorage.SetAsync("TempToken", Settings.TempToken);

                Settings.MySpecialKey = await TextService.GetMySpecialKey();

                if (string.IsNullOrEmpty(Settings.TempToken))
                {
                    await Shell.Current.DisplayAlert("", Settings.IsCN ? "请稍后再试" : "Please try again shortly.", "OK");
                    // Exit(0) ends the process, so the version check below runs only with a
                    // non-empty token.
                    System.Environment.Exit(0);
                }

                var isOK = await TextService.VerifyVersion(new VersionModel
                {
                    VersionNumber = AppInfo.VersionString,
                    BuildNumber = AppInfo.BuildString
                });

                string downloadUrl = "https://download.example/gptmate_cn.apk";

                if (!isOK)
                {

                    await Shell.Current.DisplayAlert("", Settings.IsCN ? "新版本已发布！立即更新您的应用程序，享受增强的功能和性能。" : "New version available! Update your app now for enhanced features and performance.", "OK");
                    await Launcher.OpenAsync(downloadUrl);
                    System.Environment.Exit(0);
                }
            }
            catch (Exception)
            {
            }

            // The method returns an empty string on every path; callers only await its completion.
            return string.Empty;
        }

        public async Task GetAzureOpenAISetting()
        {
            try
            {
                // If the call throws, none of the three settings is assigned. A null result makes
                // the EndPoint access throw, and that is swallowed the same way.
                var setting = await TextService.GetAzureOpenAISetting();
                Settings.AzureOpenAIEndPoint = setting.EndPoint;
                Settings.AzureOpenAIKey = setting.Key;
                Settings.AzureOpenAIDeploymentName = setting.DeploymentName;
            }
            catch (Exception)
            {
            }
        }
    }
}
