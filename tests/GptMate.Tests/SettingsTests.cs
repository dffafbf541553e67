/*
 * Checks the settings tab and the My Account page: choices saved to SecureStorage, the about, help
 * and legal pages, the promote URL with its QR code, and recharging. A restart is simulated by
 * building a second RunningApp on the first one's DeviceFolder, which must then show what was
 * stored. Results are confirmed through three channels: the host's printout, the backend's log
 * lines, and calls made directly to the app's services or to the static recorders for Share,
 * Clipboard and Launcher.
 */
using System;
using System.IO;
using GptMate.Models;
using GptMate.Services;
using GptMate.ViewModels;
using GptMate.Views;
using QRCoder;
using SkiaSharp;
using Xamarin.Essentials;
using Xunit;

namespace GptMate.Tests
{
    [Collection("app")]
    public class SettingsTests
    {
        readonly Backend backend;
        public SettingsTests(SharedBackend backend) => this.backend = backend;

        /// <summary>
        /// Blocks on the asynchronous read so that asserts can compare the stored string directly.
        /// </summary>
        static string Stored(string key) => SecureStorage.GetAsync(key).Result;

        [Fact]
        public void ChoosingAModel_IsStoredShownAfterARestartAndNamedInChatRequests()
        {
            var email = RunningApp.NewEmail();
            using var app = new RunningApp(backend);
            app.SignUp(backend, email);
            app.Recharge(backend, 100);

            app.Do("tap Gpt35RadioButton");
            Assert.Equal("GPT-3.5", Stored("CurrentModel"));
            app.Do("tab Chat", "type MessageToSend Hello", "tap SendBtn");
            // The backend logs the model named in each chat request, which proves the choice
            // reaches requests and not only storage.
            Assert.Contains($"[chat] {email} (GPT-3.5): 1 messages", backend.Lines);

            // Reusing the folder starts the app again on the same phone, so whatever the first run
            // stored is what this run reads.
            using var restarted = new RunningApp(backend, app.DeviceFolder);
            // Radio buttons print "(x)" when checked and "( )" when not.
            Assert.Contains("radio Gpt35RadioButton: (x)", restarted.Do("tab Settings"));
            restarted.Do("tap Gpt4RadioButton");
            Assert.Equal("GPT-4", Stored("CurrentModel"));
        }

        [Fact]
        public void ChoosingALanguage_IsStoredAndShownAfterARestart()
        {
            using var app = new RunningApp(backend);
            app.SignUp(backend, RunningApp.NewEmail());
            // A new user starts with English checked.
            Assert.Contains("radio EnglishRadioButton: (x)", app.Do("tab Settings"));

            app.Do("tap ChineseRadioButton");
            Assert.Equal("CN", Stored("CurrentLanguage"));

            using var restarted = new RunningApp(backend, app.DeviceFolder);
            var printed = restarted.Do("tab Settings");
            Assert.Contains("radio ChineseRadioButton: (x)", printed);
            Assert.Contains("radio EnglishRadioButton: ( )", printed);
        }

        [Fact]
        public void AboutHelpTermsAndPrivacy_OpenWithTheirTitleAndText()
        {
            using var app = new RunningApp(backend);
            app.SignUp(backend, RunningApp.NewEmail());
            app.Do("tab Settings");

            // Each page opens from Settings and "back" returns to it; Terms of Use has its own
            // Close button, which is tapped before Privacy Policy is opened.
            Assert.Contains("label lblVersion: 1.0.0", app.Do("tap About"));
            Assert.Contains("== Help ==\n  label: What can GPT Mate do?", app.Do("back", "tap Help"));
            var terms = app.Do("back", "tap Terms of Use");
            Assert.Contains("== Terms of Use ==\n  label: By using GPT Mate you agree", terms);
            Assert.Contains("button: Close", terms);
            Assert.Contains("== Privacy Policy ==\n  label: We keep your user name", app.Do("tap Close", "tap Privacy Policy"));
        }

        [Fact]
        public void MyAccount_ShowsTheFetchedBalanceAndTheQRCodeOfThePromoteUrl()
        {
            var email = RunningApp.NewEmail();
            using var app = new RunningApp(backend);
            app.SignUp(backend, email);
            backend.RegisterRenewalCode("MA-" + email, 70);
            // The recharge goes through the service rather than the UI, so the 70 shown on My
            // Account must have been fetched from the backend when the page opened.
            new UserService().Recharge(new UserModel { Userid = email, RenewalCode = "MA-" + email }).Wait();

            var printed = app.Do("tab Settings", "tap My Account");

            Assert.Contains("label lblTotalTokens: 70", printed);
            var account = (AccountViewModel)app.Host.ShownPage.BindingContext;
            // The promote URL is the promo base followed by the value stored under
            // CurrentAgentURL.
            Assert.Equal("https://promo.example/" + Stored("CurrentAgentURL"), account.PromoteUrl);
            Assert.Equal(FileSystem.CacheDirectory, Path.GetDirectoryName(account.QRImage));
            // Recomputing the QR code at error-correction level L gives the module count, and the
            // image must be twenty pixels per module, which ties the picture to this URL.
            int modules = new QRCodeGenerator().CreateQrCode(account.PromoteUrl, QRCodeGenerator.ECCLevel.L).ModuleMatrix.Count;
            using var codec = SKCodec.Create(account.QRImage);
            Assert.Equal(SKEncodedImageFormat.Png, codec.EncodedFormat);
            Assert.Equal(modules * 20, codec.Info.Width);
        }

        [Fact]
        public void MyAccount_SharesTheQRCodeAndTheUrlCopiesItAndOpensTheRechargeLink()
        {
            using var app = new RunningApp(backend);
            app.SignUp(backend, RunningApp.NewEmail());
            app.Do("tab Settings", "tap My Account");
            var account = (AccountViewModel)app.Host.ShownPage.BindingContext;

            app.Choices.Enqueue("Share");
            app.Do("tap imgQR");
            var file = Assert.IsType<ShareFileRequest>(Share.LastRequest).File.FullPath;
            // The shared file must be byte for byte the QR image shown on the page.
            Assert.Equal(File.ReadAllBytes(account.QRImage), File.ReadAllBytes(file));

            app.Choices.Enqueue("Share");
            app.Do("tap lblPromoteUrl");
            Assert.Equal(account.PromoteUrl, Assert.IsType<ShareTextRequest>(Share.LastRequest).Text);

            // Copying both raises the alert and leaves the URL on the clipboard.
            Assert.Contains("alert: Already copied to clipboard.", app.Do("tap btnCopyUrl"));
            Assert.Equal(account.PromoteUrl, Clipboard.GetTextAsync().Result);

            app.Do("tap lblRechargeLink");
            Assert.Equal("https://recharge.example/gptcode_en/", Launcher.LastOpened);
        }

        [Fact]
        public void Recharge_AcceptsARegisteredCodeOnceAndRefusesAnEmptyOrUnknownCode()
        {
            using var app = new RunningApp(backend);
            app.SignUp(backend, RunningApp.NewEmail());
            app.Do("tab Settings", "tap My Account");
            var code = "GOOD-" + Guid.NewGuid().ToString("N");
            backend.RegisterRenewalCode(code, 120);

            // Order matters: the empty code is tried first, then an unknown one, then the
            // registered one, and the final tap reuses the code still in the editor, proving it
            // works only once.
            Assert.Contains("alert: Please enter the recharge code.", app.Do("tap btnRecharge"));
            Assert.Contains("alert: Recharge failed.", app.Do("type edtRechargeCode UNKNOWN", "tap btnRecharge"));
            var printed = app.Do("type edtRechargeCode " + code, "tap btnRecharge");
            Assert.Contains("alert: Recharge successful.", printed);
            Assert.Contains("label lblTotalTokens: 120", printed);
            Assert.Contains("alert: Recharge failed.", app.Do("tap btnRecharge"));
            // None of the alerts navigates away from My Account.
            Assert.IsType<AccountPage>(app.Host.ShownPage);
        }
    }
}
