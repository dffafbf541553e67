/*
 * Drives the image tab through the same tap and type commands a person would send to the host,
 * then checks both the host's printout and the shown page's view model. Each test starts the app
 * on a new device folder, signs up a new user and recharges tokens through a registered renewal
 * code before generating, because generating is charged against the balance. One test starts a
 * private backend and kills it partway, so the failure paths can be checked without stopping the
 * shared one.
 */
using System.IO;
using System.Linq;
using GptMate.Models;
using GptMate.Services;
using GptMate.ViewModels;
using Xamarin.Essentials;
using Xunit;

namespace GptMate.Tests
{
    [Collection("app")]
    public class ImageTests
    {
        readonly Backend backend;
        /// <summary>
        /// xUnit hands every class in the "app" collection the same SharedBackend, so all these
        /// tests talk to one backend process.
        /// </summary>
        public ImageTests(SharedBackend backend) => this.backend = backend;

        /// <summary>
        /// Casts the shown page's binding context, so it throws InvalidCastException if any page
        /// other than the image tab is on top.
        /// </summary>
        static ImageViewModel Images(RunningApp app) => (ImageViewModel)app.Host.ShownPage.BindingContext;

        [Fact]
        public void Generate_WithABalance_ListsThePromptAndItsImageClearsTheEditorAndCharges()
        {
            using var app = new RunningApp(backend);
            app.SignUp(backend, RunningApp.NewEmail());
            // A balance of 100 is above the fifty-token floor that the next test checks, so the
            // send goes through.
            app.Recharge(backend, 100);

            var printed = app.Do("tab Image", "type MessageToSend a red boat", "tap SendBtn");

            var image = Assert.Single(Images(app).ImageMessageList);
            Assert.Equal("a red boat", image.Question);
            Assert.StartsWith(backend.Url + "/images/", image.Answer);
            // The printout has one "row: question | answer" line per list item, and an empty
            // editor line once the prompt has been cleared.
            Assert.Contains($"row: a red boat | {image.Answer}", printed);
            Assert.Contains("editor MessageToSend: \"\"", printed);
            // The price is not pinned here: any balance from 1 to 99 shows that some of the 100
            // tokens were spent and some are left.
            Assert.InRange(Settings.CurrentUser.TotalAIToken, 1, 99);
        }

        [Fact]
        public void Generate_IsRefusedUnderFiftyTokensDoesNothingWhenEmptyAndTheBackendRefusesAShortBalance()
        {
            using var app = new RunningApp(backend);
            var email = RunningApp.NewEmail();
            app.SignUp(backend, email);
            // Ten tokens is below fifty, so the app should refuse before any request is sent,
            // which is why the backend log must have no "[image]" line for this user.
            app.Recharge(backend, 10);

            Assert.Contains("alert: AI Tokens exhausted.", app.Do("tab Image", "type MessageToSend a red boat", "tap SendBtn"));
            Assert.Empty(Images(app).ImageMessageList);
            Assert.DoesNotContain(backend.Lines, l => l.StartsWith($"[image] {email}"));

            // Calling the service directly skips the app's own check, so this exercises the
            // backend's refusal: no answer comes back, and the balance read from the backend stays
            // at 10.
            var refused = new ImageService().GPT_GenerateImage(new ImageMessage { Userid = email, Question = "a red boat" }).Result;
            Assert.Null(refused.Answer);
            Assert.Equal(10, new UserService().GetUserTotalAIToken(new UserModel { Userid = email }).Result);

            app.Recharge(backend, 100);
            // The send comes without typing a prompt in this step, and with the balance now past
            // fifty no token alert can hide the result: nothing may be alerted or listed.
            Assert.DoesNotContain("alert", app.Do("tab Image", "tap SendBtn"));
            Assert.Empty(Images(app).ImageMessageList);
        }

        [Fact]
        public void TappingAnImageThenShare_SharesTheDownloadedPngFromTheCache()
        {
            using var app = new RunningApp(backend);
            app.SignUp(backend, RunningApp.NewEmail());
            app.Recharge(backend, 100);
            app.Do("tab Image", "type MessageToSend a red boat", "tap SendBtn");

            // The host's chooser dequeues one answer per prompt, so "Share" must be queued before
            // the tap that opens the action choice.
            app.Choices.Enqueue("Share");
            app.Do("tap a red boat");

            var shared = Assert.IsType<ShareFileRequest>(Share.LastRequest);
            Assert.Equal(FileSystem.CacheDirectory, Path.GetDirectoryName(shared.File.FullPath));
            // The shared file must be in the cache and begin with the PNG signature bytes, so the
            // image itself was downloaded rather than only its URL being passed on.
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(shared.File.FullPath).Take(4));
        }

        [Fact]
        public void Clear_EmptiesTheListAndTheNextImageAppears()
        {
            using var app = new RunningApp(backend);
            app.SignUp(backend, RunningApp.NewEmail());
            app.Recharge(backend, 100);
            app.Do("tab Image", "type MessageToSend a red boat", "tap SendBtn");

            Assert.DoesNotContain("row:", app.Do("tap ClearBtn"));

            app.Do("type MessageToSend a blue car", "tap SendBtn");
            Assert.Equal("a blue car", Assert.Single(Images(app).ImageMessageList).Question);
        }

        [Fact]
        public void GenerateAndShare_WhenTheBackendCannotBeReached_SayKeepThePromptAndDoNotCrash()
        {
            using var down = new Backend();
            using var app = new RunningApp(down);
            app.SignUp(down, RunningApp.NewEmail());
            app.Recharge(down, 100);
            app.Do("tab Image", "type MessageToSend a red boat", "tap SendBtn");
            down.Dispose();

            // Kept so Assert.Same can show that the failed download recorded no new share request.
            var sharedBefore = Share.LastRequest;
            app.Choices.Enqueue("Share");
            var printed = app.Do("tap a red boat");
            Assert.Contains("alert: Please try again shortly.", printed);
            Assert.DoesNotContain("unhandled", printed);
            Assert.Same(sharedBefore, Share.LastRequest);

            // On failure the prompt stays in the editor, the earlier image remains the only row,
            // and IsProcessing is cleared so the page is not left busy.
            printed = app.Do("type MessageToSend a blue car", "tap SendBtn");
            Assert.Contains("alert: Please try again shortly.", printed);
            Assert.Contains("editor MessageToSend: \"a blue car\"", printed);
            Assert.Single(Images(app).ImageMessageList);
            Assert.False(Images(app).IsProcessing);
        }
    }
}
