/*
 * Tests the document tab end to end. A user signs up, may recharge, selects GPT-3.5 and uploads a
 * text file through a queued file pick, then asks questions about it. Text and Answer fix the file
 * and the expected reply, which names the file, its word count and the line that answers the
 * prompt. The tests check the DocViewModel's list, the cached copy in FileSystem.CacheDirectory
 * and the balance in Settings.CurrentUser. Some also call DocService and UserService directly to
 * see what the backend holds.
 */
using System.IO;
using System.Linq;
using GptMate.Models;
using GptMate.Services;
using GptMate.ViewModels;
using GptMate.Views;
using Xamarin.Essentials;
using Xunit;

namespace GptMate.Tests
{
    [Collection("app")]
    public class DocTests
    {
        const string Text = "The harbour opens at six in the morning.\nBoats pay a fee of ten euros a night.\nThe cafe sells fresh fish.\n";
        /// <summary>
        /// 22 words: the three lines of Text have 8, 9 and 5.
        /// </summary>
        const string Answer = "From harbour.txt (22 words), on \"what does a boat pay per night\": Boats pay a fee of ten euros a night.";
        readonly Backend backend;
        public DocTests(SharedBackend backend) => this.backend = backend;

        static string NewFile(string name = "harbour.txt")
        {
            // A fresh temp folder for each call, so files of the same name never overwrite each
            // other.
            var path = Path.Combine(Directory.CreateTempSubdirectory("picked").FullName, name);
            File.WriteAllText(path, Text);
            return path;
        }

        static DocViewModel Docs(RunningApp app) => (DocViewModel)app.Host.ShownPage.BindingContext;

        /// <summary>A new user with a document uploaded through the Doc tab.</summary>
        RunningApp WithDocument(int tokens, string email = null)
        {
            // Tokens of 0 skip the recharge, leaving the new user with none; "pick" sets the file
            // the next pick returns and SelectDocBtn uploads it. The caller disposes the returned
            // app.
            var app = new RunningApp(backend);
            app.SignUp(backend, email ?? RunningApp.NewEmail());
            if (tokens > 0)
                app.Recharge(backend, tokens);
            app.Do("tab Settings", "tap Gpt35RadioButton", "tab Doc", "pick " + NewFile(), "tap SelectDocBtn");
            return app;
        }

        string Process(RunningApp app)
        {
            // Answers the action sheet that tapping the document row opens; it is queued before
            // the tap.
            app.Choices.Enqueue("Process");
            app.Do("tap harbour.txt");
            return app.Do("type DocToSend what does a boat pay per night", "tap SendBtn");
        }

        [Fact]
        public void OpeningTheDocTab_ListsTheUsersDocuments()
        {
            var email = RunningApp.NewEmail();
            // A first app uploads the document and logs out, so the list the second app shows
            // after login comes from the backend.
            using (var first = WithDocument(0, email))
                first.Do("tab Settings", "tap Log out");
            using var app = new RunningApp(backend);
            app.LogIn(email, "secret123");

            Assert.Contains("row: harbour.txt", app.Do("tab Doc"));
            // The document's Userid is the email the user signed up with.
            Assert.Equal(email, Assert.Single(Docs(app).DocList).Userid);
        }

        [Fact]
        public void SelectDocument_CopiesThePickedFileToTheCacheUploadsAndListsIt()
        {
            using var app = WithDocument(0);

            Assert.Equal("harbour.txt", Assert.Single(Docs(app).DocList).FileName);
            Assert.Equal(Text, File.ReadAllText(Path.Combine(FileSystem.CacheDirectory, "harbour.txt")));

            // A direct upload of the cached file returns an id that appears in the user's list on
            // the backend.
            var uploaded = new DocService().UploadFile("harbour.txt", Settings.CurrentUser.Userid).Result;
            Assert.Contains(uploaded.id, new DocService().GetDocList(new GptDocument { Userid = Settings.CurrentUser.Userid }).Result.Select(d => d.DocId));
        }

        [Fact]
        public void SelectDocument_AShorterFileOfTheSameName_ReplacesTheWholeCachedCopy()
        {
            using var app = WithDocument(0);
            var shorter = Path.Combine(Directory.CreateTempSubdirectory("picked").FullName, "harbour.txt");
            File.WriteAllText(shorter, "Boats pay ten euros.\n");

            app.Do("pick " + shorter, "tap SelectDocBtn");

            // The cached copy holds only the shorter text, with nothing left over from the longer
            // one, and the second upload adds a second entry.
            Assert.Equal("Boats pay ten euros.\n", File.ReadAllText(Path.Combine(FileSystem.CacheDirectory, "harbour.txt")));
            Assert.Equal(2, Docs(app).DocList.Count);
        }

        [Fact]
        public void SelectDocument_IgnoresACancelledPickAndRefusesASixth()
        {
            using var app = WithDocument(0);
            // No pick was queued, so the pick comes back cancelled and the list keeps its one
            // entry.
            app.Do("tap SelectDocBtn");
            Assert.Single(Docs(app).DocList);

            // doc2 to doc5 bring the list to five, the most allowed.
            for (int i = 2; i <= 5; i++)
                app.Do("pick " + NewFile($"doc{i}.txt"), "tap SelectDocBtn");
            Assert.Equal(5, Docs(app).DocList.Count);
            Assert.Contains("alert: Up to five files can be processed.", app.Do("pick " + NewFile("doc6.txt"), "tap SelectDocBtn"));
            Assert.Equal(5, Docs(app).DocList.Count);
        }

        [Fact]
        public void Process_WithABalance_ShowsTheAnswerAndFetchesTheBalanceAgain()
        {
            using var app = WithDocument(100);

            var printed = Process(app);

            Assert.IsType<DocProcessPage>(app.Host.ShownPage);
            Assert.Contains("label: harbour.txt", printed);
            Assert.Contains("row: " + Answer, printed);
            // 100 recharged less 10 for the GPT-3.5 question leaves 90.
            Assert.Equal(90, Settings.CurrentUser.TotalAIToken);
        }

        [Fact]
        public void Process_IsRefusedUnderThirtyTokensForGPT4UnderFiftyAndWhenTheBackendFindsTheBalanceShort()
        {
            var email = RunningApp.NewEmail();
            using var app = WithDocument(20, email);
            var doc = Docs(app).DocList.Single();
            // 20 tokens is under the thirty the app asks for, so it refuses.
            Assert.Contains("alert: Out of AI Tokens.", Process(app));

            // GPT-4 costs 30: the backend refuses it at 20 tokens and charges nothing.
            doc.Prompt = "fee";
            doc.OpenAIModelName = "GPT-4";
            Assert.Null(new DocService().GetDocCompletions(doc).Result);
            Assert.Equal(20, new UserService().GetUserTotalAIToken(new UserModel { Userid = email }).Result);

            app.Do("back");
            // Another 20 tokens leave the balance under the fifty GPT-4 needs, so the app refuses
            // and no question reaches the backend.
            app.Recharge(backend, 20);
            app.Do("tap Gpt4RadioButton", "tab Doc");
            Assert.Contains("alert: Not enough AI Tokens for GPT-4.", Process(app));
            Assert.DoesNotContain(backend.Lines, l => l.StartsWith($"[doc] {email} asked"));
        }

        [Fact]
        public void ProcessingTheSameDocumentAgain_ShowsTheLastPromptAndAnswer()
        {
            using var app = WithDocument(100);
            Process(app);
            app.Do("back");

            app.Choices.Enqueue("Process");
            // Reopening the same document shows the prompt and answer from the earlier run.
            var printed = app.Do("tap harbour.txt");

            Assert.Contains("editor DocToSend: \"what does a boat pay per night\"", printed);
            Assert.Contains("row: " + Answer, printed);
        }

        [Fact]
        public void TappingTheAnswerThenShare_SharesItsText()
        {
            using var app = WithDocument(100);
            Process(app);

            app.Choices.Enqueue("Share");
            // Share answers the action sheet that tapping the answer row opens.
            app.Do("tap From harbour.txt");

            Assert.Equal(Answer, Assert.IsType<ShareTextRequest>(Share.LastRequest).Text);
        }

        [Fact]
        public void DeleteConfirmed_RemovesTheDocumentFromTheList()
        {
            using var app = WithDocument(0);
            var doc = Docs(app).DocList.Single();
            // Queued in the order asked: Delete for the action sheet, then Confirm for the dialog.
            app.Choices.Enqueue("Delete");
            app.Choices.Enqueue("Confirm");

            Assert.Contains("alert: The file has been successfully deleted.", app.Do("tap harbour.txt"));
            Assert.Empty(Docs(app).DocList);
            // Deleting it again does not give SUCCESS, so the document is gone from the backend
            // too.
            Assert.NotEqual("SUCCESS", new DocService().DeleteDoc(doc).Result);
        }
    }
}
