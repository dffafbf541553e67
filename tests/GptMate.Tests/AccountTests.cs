/*
 * Drives the app end to end for sign-up, login, password reset, logout and account deletion. Each
 * test starts a RunningApp against the shared backend, feeds it UI commands such as "tap", "type"
 * and "tab", and checks the printed output, the page shown and the values the app put in
 * SecureStorage. Verification codes are read back from the backend through MailedCode instead of
 * from mail. Classes marked with the "app" collection get the same backend fixture, and xUnit runs
 * the tests of one collection one after another, so they never overlap on the static SecureStorage
 * and Settings they all read.
 */
using System.IO;
using GptMate.Models;
using GptMate.Services;
using GptMate.Views;
using Xamarin.Essentials;
using Xunit;

namespace GptMate.Tests
{
    [Collection("app")]
    public class AccountTests
    {
        readonly Backend backend;
        public AccountTests(SharedBackend backend) => this.backend = backend;

        /// <summary>
        /// Reads what the app last stored under the key, or null when nothing is stored; .Result
        /// blocks until the task is done.
        /// </summary>
        static string Stored(string key) => SecureStorage.GetAsync(key).Result;

        /// <summary>An email signed up on another run of the app.</summary>
        string Registered()
        {
            // The first app is disposed before the email is returned, so the caller logs in from a
            // fresh app; the tests use secret123 as its password.
            var email = RunningApp.NewEmail();
            using (var first = new RunningApp(backend))
                first.SignUp(backend, email);
            return email;
        }

        [Fact]
        public void SignUp_WithTheMailedCode_ClosesTheLoginPageAndStoresTheUser()
        {
            using var app = new RunningApp(backend);
            var email = RunningApp.NewEmail();

            // SignUp returns what the app printed along the way, so its alerts can be checked.
            var printed = app.SignUp(backend, email);

            Assert.Contains("alert: Sign-up successful!", printed);
            Assert.IsType<TextPage>(app.Host.ShownPage);
            // A sign-up stores the email under CurrentEmail, while a login stores it under
            // CurrentUserId.
            Assert.Equal(email, Stored("CurrentEmail"));
            Assert.Equal("TRUE", Stored("CurrentIsLogin"));
            Assert.False(string.IsNullOrEmpty(Stored("CurrentAgentURL")));
        }

        [Fact]
        public void SignUp_IsRefusedForAWrongCodeAndForARegisteredEmail()
        {
            using var app = new RunningApp(backend);
            var email = RunningApp.NewEmail();
            // Fills the whole sign-up form and asks for a code, which makes the backend produce
            // the mailed one; the code field is left for the next step.
            app.Do("tap btnGoToSignUpFromLogin", "type edtSignUpUserName annie", "type edtSignUpEmail " + email,
                "type edtSignUpPassword1 secret123", "type edtSignUpPassword2 secret123", "tap btnSignRequestCode", "tap checkBoxTerms");
            // Any code but the mailed one: a mailed 000000 gives 000001, anything else gives
            // 000000, so the two never match.
            var wrong = backend.MailedCode(email) == "000000" ? "000001" : "000000";
            Assert.Contains("alert: Please check the verification code.", app.Do("type edtSignUpCode " + wrong, "tap btnSign"));

            // The backend checks the code: asking for one gives nothing to guess it from, and a
            // sign-up that leaves the app out is refused for a wrong code.
            var other = RunningApp.NewEmail();
            var answer = new UserService().RequestCode(new UserModel { Email = other, Userid = other }).Result;
            Assert.NotEqual(Utility.ComputeSHA256Hash(backend.MailedCode(other)), answer);
            // The backend's refusal comes back as a user whose Id is "000".
            Assert.Equal("000", new UserService().SignUp(new UserModel { Email = other, UserName = "annie", Password = "x", Code = wrong }).Result.Id);

            // Finishing the first sign-up with the right code registers the email, so a second app
            // trying the same email is refused and stays on the login page.
            app.Do("type edtSignUpCode " + backend.MailedCode(email), "tap btnSign");
            using var again = new RunningApp(backend);
            Assert.Contains("alert: The email has already been registered", again.SignUp(backend, email));
            Assert.IsType<LoginPage>(again.Host.ShownPage);
        }

        [Fact]
        public void Terms_OpenOverTheLoginPageAndCloseBackToIt()
        {
            using var app = new RunningApp(backend);
            app.Do("tap btnGoToSignUpFromLogin", "tap btnTerms");
            Assert.IsType<TermsPage>(app.Host.ShownPage);

            app.Do("tap Close");
            Assert.IsType<LoginPage>(app.Host.ShownPage);
        }

        [Fact]
        public void LogIn_WithTheRightPassword_ClosesTheLoginPageAndStoresTheUser()
        {
            var email = Registered();
            using var app = new RunningApp(backend);

            app.LogIn(email, "secret123");

            Assert.IsType<TextPage>(app.Host.ShownPage);
            Assert.Equal(email, Stored("CurrentUserId"));
            Assert.Equal("TRUE", Stored("CurrentIsLogin"));
        }

        [Fact]
        public void LogIn_IsRefusedForAWrongPasswordAndAMalformedEmail()
        {
            var email = Registered();
            using var app = new RunningApp(backend);

            // Both refusals keep the login page shown; the malformed address ann@mail draws a
            // different alert from a wrong password.
            Assert.Contains("alert: Login failed.", app.LogIn(email, "wrongpass1"));
            Assert.Contains("alert: Please check your email and password", app.LogIn("ann@mail", "secret123"));
            Assert.IsType<LoginPage>(app.Host.ShownPage);
        }

        [Fact]
        public void ForgottenPassword_TheMailedCodeSetsANewPasswordThatLogsIn()
        {
            var email = Registered();
            using var app = new RunningApp(backend);

            // Sending the code opens the reset form, which the printout shows as the entry
            // edtResetPasswordCode.
            var printed = app.Do("tap btnGoToForgetPasswordFromLogin", "type edtForgetPasswordEmail " + email, "tap btnForgetPassword");
            Assert.Contains("alert: The verification code has been sent to your email.", printed);
            Assert.Contains("entry edtResetPasswordCode", printed);
            printed = app.Do("type edtResetPassword1 newsecret9", "type edtResetPassword2 newsecret9",
                "type edtResetPasswordCode " + backend.MailedCode(email), "tap btnResetPassword");
            Assert.Contains("alert: Password reset successful!", printed);

            // A separate app shows that the change reached the backend: the old password now fails
            // and the new one logs in.
            using var again = new RunningApp(backend);
            Assert.Contains("alert: Login failed.", again.LogIn(email, "secret123"));
            again.LogIn(email, "newsecret9");
            Assert.IsType<TextPage>(again.Host.ShownPage);
        }

        [Fact]
        public void ForgottenPassword_IsRefusedForAnUnregisteredEmailAndAWrongCode()
        {
            var email = Registered();
            using var app = new RunningApp(backend);

            // An unregistered address is refused first; the registered one is then typed on the
            // same page, and the reset form gets a code that cannot be the mailed one.
            Assert.Contains("alert: The email is not registered.",
                app.Do("tap btnGoToForgetPasswordFromLogin", "type edtForgetPasswordEmail " + RunningApp.NewEmail(), "tap btnForgetPassword"));
            app.Do("type edtForgetPasswordEmail " + email, "tap btnForgetPassword");
            var wrong = backend.MailedCode(email) == "000000" ? "000001" : "000000";
            Assert.Contains("alert: Please check the verification code!",
                app.Do("type edtResetPassword1 newsecret9", "type edtResetPassword2 newsecret9", "type edtResetPasswordCode " + wrong, "tap btnResetPassword"));
        }

        [Fact]
        public void LogOut_OpensTheLoginPageAndARestartShowsItAgain()
        {
            using var app = new RunningApp(backend);
            app.SignUp(backend, RunningApp.NewEmail());

            app.Do("tab Settings", "tap Log out");

            Assert.IsType<LoginPage>(app.Host.ShownPage);
            Assert.Equal("FALSE", Stored("CurrentIsLogin"));
            // Restarting on the same device folder makes the new app read the stored FALSE, so it
            // opens on the login page again.
            using var restarted = new RunningApp(backend, app.DeviceFolder);
            Assert.IsType<LoginPage>(restarted.Host.ShownPage);
        }

        [Fact]
        public void DeleteAccount_ClearsStorageOpensTheLoginPageAndTheOldPasswordNoLongerLogsIn()
        {
            using var app = new RunningApp(backend);
            var email = RunningApp.NewEmail();
            app.SignUp(backend, email);
            // Answers the confirmation dialog that deleting opens; it is queued before the tap so
            // the dialog finds it waiting.
            app.Choices.Enqueue("Confirm");

            var printed = app.Do("tab Settings", "tap Delete account");

            Assert.Contains("alert: Your account has been deleted.", printed);
            // Deleting the account clears the secure storage, which removes its file from the
            // device folder.
            Assert.False(File.Exists(Path.Combine(app.DeviceFolder, "securestorage.json")));
            Assert.IsType<LoginPage>(app.Host.ShownPage);
            Assert.Contains("alert: Login failed.", app.LogIn(email, "secret123"));
        }

        [Fact]
        public void DeleteAccount_WhenTheBackendCannotBeReached_SaysSoAndKeepsTheUser()
        {
            // A backend of its own, shut down after the sign-up so only the deletion finds it gone
            // while the shared backend stays up for the other tests.
            using var down = new Backend();
            using var app = new RunningApp(down);
            app.SignUp(down, RunningApp.NewEmail());
            down.Dispose();
            app.Choices.Enqueue("Confirm");

            var printed = app.Do("tab Settings", "tap Delete account");

            // The failure leaves the user signed in: Settings stays shown and CurrentIsLogin is
            // still TRUE.
            Assert.Contains("alert: Please try again shortly.", printed);
            Assert.DoesNotContain("deleted", printed);
            Assert.IsType<SettingsPage>(app.Host.ShownPage);
            Assert.Equal("TRUE", Stored("CurrentIsLogin"));
        }
    }
}
