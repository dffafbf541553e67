/*
 * Checks app start and lifecycle: the Azure settings are loaded and the login page opens over the
 * chat tab; a backend demanding a newer version makes the app alert, open the download and exit;
 * and sleep followed by resume restores four values from SecureStorage. The outdated case runs the
 * host as a separate process because the app ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GptMate.Views;
using Xunit;

namespace GptMate.Tests
{
    [Collection("app")]
    public class StartupTests
    {
        readonly Backend backend;
        public StartupTests(SharedBackend backend) => this.backend = backend;

        [Fact]
        public void StartUp_LoadsTheAzureSettingsAndOpensTheLoginPageOverTheChatTab()
        {
            using var app = new RunningApp(backend);

            Assert.Equal(backend.Url, Settings.AzureOpenAIEndPoint);
            Assert.Equal("chat", Settings.AzureOpenAIDeploymentName);
            Assert.False(string.IsNullOrEmpty(Settings.AzureOpenAIKey));
            Assert.IsType<LoginPage>(app.Host.ShownPage);
            // The chat tab's heading must come before the login page's; since the upper bound is
            // one less than the login heading's index, the check also fails if either heading is
            // missing, because IndexOf then returns -1.
            Assert.InRange(app.StartOutput.IndexOf("== Chat =="), 0, app.StartOutput.IndexOf("== GPT Mate ==") - 1);
        }

        [Fact]
        public void AnAppOlderThanTheMinimumVersion_ShowsTheUpdateAlertOpensTheDownloadAndEnds()
        {
            // The backend demands version 9.0.0, and the app reports 1.0.0, as the About page test
            // shows.
            using var outdated = new Backend("--min-version", "9.0.0");
            var lines = new List<string>();
            // The variables go to the child process only, leaving this process's environment
            // untouched.
            using var host = Built.Start("FormsHost", new string[0], lines,
                ("GPTMATE_BACKEND", outdated.Url), ("ESSENTIALS_DEVICE_DIR", Directory.CreateTempSubdirectory("device").FullName));

            Assert.True(host.WaitForExit(60000));
            // After the timed wait succeeds, the parameterless WaitForExit also waits for the
            // redirected output to finish, so the lines list is complete.
            host.WaitForExit();
            Assert.Equal(0, host.ExitCode);
            var printed = string.Join("\n", lines);
            Assert.Contains("alert: New version available!", printed);
            Assert.Contains("[launcher] opened https://download.example/gptmate_cn.apk", printed);
            Assert.DoesNotContain("== Chat ==", printed);
        }

        [Fact]
        public void SleepThenResume_ReadsTheFourValuesBackFromSecureStorage()
        {
            using var app = new RunningApp(backend);
            var atSleep = (Settings.TempToken, Settings.AzureOpenAIEndPoint, Settings.AzureOpenAIKey, Settings.AzureOpenAIDeploymentName);
            app.Host.Sleep();
            Settings.TempToken = Settings.AzureOpenAIEndPoint = Settings.AzureOpenAIKey = Settings.AzureOpenAIDeploymentName = "changed";

            var resumed = atSleep;
            // Starts with a null token so the assert fails if the callback never runs.
            resumed.TempToken = null;
            app.Host.Run(() =>
            {
                // OnResume's reads complete at once; Init then goes on in the background.
                app.Host.App.SendResume();
                // Reading straight after SendResume captures the values before the background Init
                // can change them.
                resumed = (Settings.TempToken, Settings.AzureOpenAIEndPoint, Settings.AzureOpenAIKey, Settings.AzureOpenAIDeploymentName);
            });

            Assert.Equal(atSleep, resumed);
        }
    }
}
