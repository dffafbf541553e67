/*
 * Checks the chat tab end to end. A signed-up user, given tokens through a backend recharge, types
 * into MessageToSend and taps SendBtn. The tests then read the printed rows, the TextViewModel's
 * messages, the balance in Settings.CurrentUser and the lines the backend logged. The backend's
 * replies quote the question ("You asked: ...") and earlier questions, so the tests can tell which
 * history reached it. One test calls TextService.ChatGetCompletion_old directly to check the Azure
 * OpenAI path.
 */
using System.Collections.Generic;
using System.Linq;
using GptMate.Models;
using GptMate.Services;
using GptMate.ViewModels;
using Xamarin.Essentials;
using Xunit;

namespace GptMate.Tests
{
    [Collection("app")]
    public class ChatTests
    {
        readonly Backend backend;
        public ChatTests(SharedBackend backend) => this.backend = backend;

        /// <summary>
        /// Only valid while the chat page is shown, since the cast needs a TextViewModel binding
        /// context.
        /// </summary>
        static List<Message> Messages(RunningApp app) => ((TextViewModel)app.Host.ShownPage.BindingContext).MessageList;

        [Fact]
        public void Ask_AfterARecharge_ShowsQuestionAndReplyChargesAndRecordsTheQuestion()
        {
            using var app = new RunningApp(backend);
            var email = RunningApp.NewEmail();
            app.SignUp(backend, email);
            app.Recharge(backend, 100);

            var printed = app.Do("tab Chat", "type MessageToSend Hello there", "tap SendBtn");

            Assert.Contains("row: You | Hello there", printed);
            Assert.Contains("row: ChatGPT | You asked: \"Hello there\"", printed);
            // Charged from the 100 recharged tokens: at least 1 is taken and at least 1 is left.
            Assert.InRange(Settings.CurrentUser.TotalAIToken, 1, 99);
            Assert.Contains("[after-completion] Hello there", backend.Lines);

            printed = app.Do("type MessageToSend And the weather", "tap SendBtn");
            Assert.Contains("Before that you asked: \"Hello there\"", printed);
            // The second send carries the history: question, reply and new question make the 3
            // messages logged, and the model is named GPT-4 though nothing was chosen in Settings.
            Assert.Contains($"[chat] {email} (GPT-4): 3 messages", backend.Lines);
        }

        [Fact]
        public void Ask_IsRefusedForAnEmptyEditorNoTokensGPT4WithFewTokensAndABalanceTheBackendFindsShort()
        {
            using var app = new RunningApp(backend);
            var email = RunningApp.NewEmail();
            app.SignUp(backend, email);

            // An empty editor sends nothing and raises no alert; the new user has no tokens yet,
            // so the next send is refused.
            Assert.DoesNotContain("alert", app.Do("tap SendBtn"));
            Assert.Contains("alert: AI Tokens exhausted.", app.Do("type MessageToSend Hello", "tap SendBtn"));

            app.Recharge(backend, 3);
            app.Do("tab Settings", "tap Gpt4RadioButton", "tab Chat");
            // With 3 tokens the app itself refuses GPT-4: no message is kept and no chat line
            // reaches the backend.
            Assert.Contains("alert: Insufficient AI Tokens balance for GPT-4", app.Do("type MessageToSend Hello", "tap SendBtn"));
            Assert.Empty(Messages(app));
            Assert.DoesNotContain(backend.Lines, l => l.StartsWith($"[chat] {email}"));

            // GPT-3.5 passes the app's check; the backend refuses what 3 tokens do not cover.
            app.Do("tab Settings", "tap Gpt35RadioButton", "tab Chat");
            Assert.Contains("row: ChatGPT | Insufficient AI Tokens", app.Do("type MessageToSend Hello", "tap SendBtn"));
            // This refusal arrives as a ChatGPT row, and the balance stays at 3.
            Assert.Equal(3, Settings.CurrentUser.TotalAIToken);
        }

        [Fact]
        public void TappingAMessageThenShare_SharesItsText()
        {
            using var app = new RunningApp(backend);
            app.SignUp(backend, RunningApp.NewEmail());
            app.Recharge(backend, 100);
            app.Do("tab Chat", "type MessageToSend Share me", "tap SendBtn");

            // Share answers the action sheet that tapping the reply row ("You asked ...") opens.
            app.Choices.Enqueue("Share");
            Assert.Contains("sheet:", app.Do("tap You asked"));

            var shared = Assert.IsType<ShareTextRequest>(Share.LastRequest);
            // "(2 words)" counts the two words of "Share me".
            Assert.Equal("You asked: \"Share me\" (2 words).", shared.Text);
        }

        [Fact]
        public void ChatGetCompletion_old_AnswersThroughAzureOpenAIWithoutTheSystemMessage()
        {
            using var app = new RunningApp(backend);
            var conversation = new List<Message>
            {
                new Message { Role = "system", Content = "Be brief." },
                new Message { Role = "user", Content = "First question" },
                new Message { Role = "assistant", Content = "First answer" },
                new Message { Role = "user", Content = "Second question" },
            };

            var reply = new TextService().ChatGetCompletion_old(conversation).Result;

            Assert.Equal("assistant", reply.Role);
            Assert.Equal("ChatGPT", reply.DisplayName);
            Assert.Equal("You asked: \"Second question\" (2 words). Before that you asked: \"First question\".", reply.Content);
            // The system message is dropped: only user, assistant and user reach Azure, and the
            // reply quotes the last question first.
            Assert.Equal("[azure] roles: user,assistant,user", backend.Lines.Last(l => l.StartsWith("[azure]")));

            Settings.AzureOpenAIKey = "wrong";
            // .Result wraps the failure in an AggregateException, hence ThrowsAny rather than
            // Throws of one exact type.
            Assert.ThrowsAny<System.Exception>(() => new TextService().ChatGetCompletion_old(conversation).Result);
        }

        [Fact]
        public void Ask_WhenTheBackendCannotBeReached_SaysSoAndGivesTheQuestionBack()
        {
            using var down = new Backend();
            using var app = new RunningApp(down);
            app.SignUp(down, RunningApp.NewEmail());
            app.Recharge(down, 100);
            // The backend is disposed after the recharge, so only the send finds it gone.
            down.Dispose();

            var printed = app.Do("tab Chat", "type MessageToSend Hello there", "tap SendBtn");

            Assert.Contains("alert: Please try again shortly.", printed);
            // The question goes back into the editor, no message row is kept and IsProcessing is
            // cleared.
            Assert.Contains("editor MessageToSend: \"Hello there\"", printed);
            Assert.Empty(Messages(app));
            Assert.False(((TextViewModel)app.Host.ShownPage.BindingContext).IsProcessing);
        }
    }
}
