/*
 * Drives a modal sign-in screen with four sections: login, sign-up, forgotten password and reset
 * password. Each section is shown by one Enable*Section flag, and the navigation commands switch
 * those flags. Input fields bind to string properties. The Login, SignUp, ForgetPassword and
 * ResetPassword handlers check those inputs locally, hash passwords with SHA-256 and call
 * UserService; on success they store the user in Settings.CurrentUser and close the modal. The
 * reset step reuses the email typed in the forgotten-password step. Requesting a sign-up code
 * starts a 30-step countdown that keeps the request button disabled.
 */
using System;
using System.Windows.Input;
using Xamarin.Forms;
using System.Threading;
using Xamarin.Essentials;

namespace GptMate.ViewModels
{
    public class LoginViewModel : BaseViewModel
    {
        /// <summary>
        /// Bound through CloseLoginPageCommand; it removes the topmost modal page, which is also
        /// how every successful login or sign-up in this class leaves the screen.
        /// </summary>
        private async void CloseLoginPage()
        {
			await Shell.Current.Navigation.PopModalAsync();
		}

        ICommand closeLoginPageCommand;

        /// <summary>
        /// Created on first read and cached in the field, so the binding always gets the same
        /// Command instance; the other command properties follow the same pattern.
        /// </summary>
        public ICommand CloseLoginPageCommand =>
            closeLoginPageCommand ??= new Command(CloseLoginPage);

        /// <summary>
        /// Exactly one of the four section flags is true at a time, because every method that
        /// changes them assigns all four and sets only one of them to true.
        /// </summary>
        bool enableLoginSection;
        public bool EnableLoginSection
        {
            get => enableLoginSection;
            set => SetProperty(ref enableLoginSection, value);
        }
        bool enableSignUpSection;

        public bool EnableSignUpSection
        {
            get => enableSignUpSection;
            set => SetProperty(ref enableSignUpSection, value);
        }
        bool enableForgetPasswordSection;

        public bool EnableForgetPasswordSection
        {
            get => enableForgetPasswordSection;
            set => SetProperty(ref enableForgetPasswordSection, value);
        }

        bool enableResetPasswordSection;
        public bool EnableResetPasswordSection
        {
            get => enableResetPasswordSection;
            set => SetProperty(ref enableResetPasswordSection, value);
        }

        /// <summary>
        /// Starts on the login section with the code-request button enabled, the terms box unticked
        /// and the loading overlay off.
        /// </summary>
        public LoginViewModel()
        {
            EnableLoginSection = true;
            EnableSignUpSection = false;
            EnableForgetPasswordSection = false;
            EnableResetPasswordSection = false;
            IsRequestCodeEnabled = true;
            AgreeTerms = false;
            ShowLoadingModal = false;
            EnableMainContent = true;
        }

        string loginInputEmail;
        public string LoginInputEmail
        {
            get => loginInputEmail;
            set => SetProperty(ref loginInputEmail, value);
        }

        string loginInputPassword;
        public string LoginInputPassword
        {
            get => loginInputPassword;
            set => SetProperty(ref loginInputPassword, value);
        }

        ICommand loginCommand;

        public ICommand LoginCommand =>
            loginCommand ??= new Command(Login);
        

        /// <summary>
        /// Sends the email as both Userid and Email together with the SHA-256 hash of the password,
        /// and treats a returned Id of "000" as a rejected login.
        /// </summary>
        private async void Login()
        {
            try
            {
                // Rejects an address that fails Utility.IsValidEmail or a password shorter than 7
                // characters; a null password throws on Length and ends in the catch block, which
                // shows the login-failed alert instead.
                if (!Utility.IsValidEmail(LoginInputEmail) || LoginInputPassword.Length < 7)
                {
                    await Shell.Current.DisplayAlert("", Settings.IsCN ? "请检查邮箱和密码" : "Please check your email and password", "OK");
                    return;
                }
                var hashedPassword = Utility.ComputeSHA256Hash(loginInputPassword);
                var user = new Models.UserModel
                {
                    Userid = LoginInputEmail,
                    Email = LoginInputEmail,
                    Password = hashedPassword,
                };

                // The overlay and main content are toggled together, and the catch block restores
                // both, so an exception from the service call does not leave the screen locked.
                ShowLoadingModal = true;
                EnableMainContent = false;
                user = await UserService.Login(user);
                ShowLoadingModal = false;
                EnableMainContent = true;

                if (user.Id == "000")
                {
                    await Shell.Current.DisplayAlert("", Settings.IsCN ? "登陆失败" : "Login failed.", "OK");
                    ShowLoadingModal = false;
                    EnableMainContent = true;
                    return;
                }

                // Overwrites whatever Email and Userid the service returned with the typed address
                // before the user is saved and the modal is closed.
                user.Email = LoginInputEmail;
                user.Userid = LoginInputEmail;
                Settings.CurrentUser = user;
                await Utility.StoreCurrentUserAsync();
                await Shell.Current.Navigation.PopModalAsync();
            }
            catch (Exception)
            {
                ShowLoadingModal = false;
                EnableMainContent = true;
                await Shell.Current.DisplayAlert("", Settings.IsCN ? "登陆失败" : "Login failed.", "OK");
            }
        }

        ICommand goToSignUpFromLoginCommand;

        public ICommand GoToSignUpFromLoginCommand =>
            goToSignUpFromLoginCommand ??= new Command(GoToSignUpFromLogin);

        private void GoToSignUpFromLogin()
        {
            EnableLoginSection = false;
            EnableSignUpSection = true;
            EnableForgetPasswordSection = false;
            EnableResetPasswordSection = false;
        }

        ICommand goToForgetPasswordFromLoginCommand;

        public ICommand GoToForgetPasswordFromLoginCommand =>
            goToForgetPasswordFromLoginCommand ??= new Command(GoToForgetPasswordFromLogin);

        private void GoToForgetPasswordFromLogin()
        {
            EnableLoginSection = false;
            EnableSignUpSection = false;
            EnableForgetPasswordSection = true;
            EnableResetPasswordSection = false;
        }

		string signUpInputUserName;
		public string SignUpInputUserName
		{
			get => signUpInputUserName;
			set => SetProperty(ref signUpInputUserName, value);
		}

		string signUpInputEmail;
		public string SignUpInputEmail
		{
			get => signUpInputEmail;
			set => SetProperty(ref signUpInputEmail, value);
		}

		string signUpInputPassword1;
		public string SignUpInputPassword1
		{
			get => signUpInputPassword1;
			set => SetProperty(ref signUpInputPassword1, value);
		}

		string signUpInputPassword2;
		public string SignUpInputPassword2
		{
			get => signUpInputPassword2;
			set => SetProperty(ref signUpInputPassword2, value);
		}

		string signUpInputCode;
		public string SignUpInputCode
		{
			get => signUpInputCode;
			set => SetProperty(ref signUpInputCode, value);
		}


		ICommand signUpCommand;

		public ICommand SignUpCommand =>
			signUpCommand ??= new Command(SignUp);

		private async void SignUp()
		{
            try
            {
				// Requires a valid email, a user name of at least 5 characters, and two identical
				// passwords of at least 8 characters. For example, a user name of "abc", or the
				// password pair "secret12"/"secret13", each stop here with the same alert. A null
				// field throws on Length and is reported by the catch as a sign-up failure.
				if (!Utility.IsValidEmail(SignUpInputEmail) || signUpInputUserName.Length < 5 || signUpInputPassword1.Length < 8 || signUpInputPassword2.Length < 8 || signUpInputPassword1 != signUpInputPassword2)
				{
					await Shell.Current.DisplayAlert("", Settings.IsCN ? "无效的用户名、密码或邮箱。用户名长度至少为5, 密码长度至少为8。" : "Invalid username, password, or email. Username must be at least 5 characters long, password must be at least 8 characters long.", "OK");
					return;
				}

				// Only the first password is hashed; the check above has already made both entries
				// identical.
				var hashedPassword = Utility.ComputeSHA256Hash(SignUpInputPassword1);
				var user = new Models.UserModel
				{
					UserName = signUpInputUserName,
					Email = signUpInputEmail,
					AgentID = "",
					Password = hashedPassword,
					Code = signUpInputCode
				};

				// The backend checks the mailed code; the app never learns it.
				user = await UserService.SignUp(user);

				// A Status of "Invalid code" is tested before an Id of "000", so when both hold
				// the user sees the verification-code message rather than the already-registered
				// one.
				if (user.Status == "Invalid code")
				{
					await Shell.Current.DisplayAlert("", Settings.IsCN ? "请检查验证码" : "Please check the verification code.", "OK");
					return;
				}

				if (user.Id == "000")
				{
					await Shell.Current.DisplayAlert("", Settings.IsCN ? "该邮箱已经注册" : "The email has already been registered", "OK");
					return;
				}

				await Shell.Current.DisplayAlert("", Settings.IsCN ? "注册成功！" : "Sign-up successful!", "OK");

				// As in Login, the typed email replaces the returned Email and Userid, so a
				// successful sign-up leaves the new user as Settings.CurrentUser without a
				// separate login.
				user.Email = SignUpInputEmail;
				user.Userid = SignUpInputEmail;
				Settings.CurrentUser = user;
				await Utility.StoreCurrentUserAsync();
                await Shell.Current.Navigation.PopModalAsync();
			}
			catch (Exception)
            {
				await Shell.Current.DisplayAlert("", Settings.IsCN ? "注册失败" : "Sign-up failed.", "OK");
            }
		}

		ICommand goToLoginFromSignUpCommand;

		public ICommand GoToLoginFromSignUpCommand =>
			goToLoginFromSignUpCommand ??= new Command(GoToLoginFromSignUp);

		private void GoToLoginFromSignUp()
		{
			EnableLoginSection = true;
			EnableSignUpSection = false;
			EnableForgetPasswordSection = false;
			EnableResetPasswordSection = false;
		}

		ICommand signUpRequestCommand;
		public ICommand SignUpRequestCommand => signUpRequestCommand ??= new Command(SignUpRequest);

		private async void SignUpRequest()
		{
			// The email is checked before the try block, so an invalid address neither disables
			// the button nor starts the countdown.
			if (!Utility.IsValidEmail(signUpInputEmail))
			{
				await Shell.Current.DisplayAlert("", Settings.IsCN ? "请检查邮箱" : "Please check your email.", "OK");
				return;
			}

            try
            {
				// Disable the button and start the timer
				IsRequestCodeEnabled = false;
				SetTimer();

				var user = new Models.UserModel
				{
					Email = signUpInputEmail,
					Userid = signUpInputEmail,
				};

				// A null result means no code was sent. The button is re-enabled at once, and the
				// running countdown sets it to true again when it reaches zero.
				if (await UserService.RequestCode(user) == null)
				{
					IsRequestCodeEnabled = true;
					await Shell.Current.DisplayAlert("", Settings.IsCN ? "请稍后再试" : "Please try again shortly.", "OK");
					return;
				}

				await Shell.Current.DisplayAlert("", Settings.IsCN ? "验证码已发到邮箱" : "The verification code has been sent to your email.", "OK");
			}
			catch (Exception)
            {
				// An exception re-enables the button without showing any alert.
				IsRequestCodeEnabled = true;
            }
		

		}

		bool agreeTerms;
		public bool AgreeTerms
		{
			get => agreeTerms;
			set => SetProperty(ref agreeTerms, value);
		}

		ICommand termsCommand;
		public ICommand TermsCommand => termsCommand ??= new Command<object>(Terms);

		/// <summary>
		/// Pushes the terms page onto the normal navigation stack; any exception from creating or
		/// pushing it is swallowed.
		/// </summary>
		private async void Terms(object obj)
		{
            try
            {
				var page = new Views.TermsPage();
				await Shell.Current.Navigation.PushAsync(page);
			}
			catch (Exception)
            {
            }
		}

		string forgetPasswordInputEmail;
		public string ForgetPasswordInputEmail
		{
			get => forgetPasswordInputEmail;
			set => SetProperty(ref forgetPasswordInputEmail, value);
		}

		ICommand forgetPasswordCommand;

		public ICommand ForgetPasswordCommand =>
			forgetPasswordCommand ??= new Command(ForgetPassword);

		private async void ForgetPassword()
		{
            try
            {
				if (!Utility.IsValidEmail(forgetPasswordInputEmail))
				{
					await Shell.Current.DisplayAlert("", Settings.IsCN ? "请检查邮箱地址" : "Please check your email address.", "OK");
					return;
				}

				var user = new Models.UserModel
				{
					Email = forgetPasswordInputEmail,
					Userid = forgetPasswordInputEmail,
				};

				// The service returns a status string; only "SUCCESS" moves on to the reset
				// section, and any other value is reported as an unregistered email.
				var status = await UserService.SendVerificationCode(user);

				if (status == "SUCCESS")
				{
					await Shell.Current.DisplayAlert("", Settings.IsCN ? "验证码已发到邮箱" : "The verification code has been sent to your email.", "OK");
					EnableLoginSection = false;
					EnableSignUpSection = false;
					EnableForgetPasswordSection = false;
					EnableResetPasswordSection = true;
				}
				else
					await Shell.Current.DisplayAlert("", Settings.IsCN ? "该邮箱未注册" : "The email is not registered.", "OK");
			}
			catch (Exception)
            {
				// An exception sends the screen back to the login section without an alert.
				EnableLoginSection = true;
				EnableSignUpSection = false;
				EnableForgetPasswordSection = false;
				EnableResetPasswordSection = false;
			}
		}

		ICommand goToLoginFromForgetPasswordCommand;

		public ICommand GoToLoginFromForgetPasswordCommand =>
			goToLoginFromForgetPasswordCommand ??= new Command(GoToLoginFromForgetPassword);

		private void GoToLoginFromForgetPassword()
		{
			EnableLoginSection = true;
			EnableSignUpSection = false;
			EnableForgetPasswordSection = false;
			EnableResetPasswordSection = false;
		}

		string resetInputPassword1;
		public string ResetInputPassword1
		{
			get => resetInputPassword1;
			set => SetProperty(ref resetInputPassword1, value);
		}

		string resetInputPassword2;
		public string ResetInputPassword2
		{
			get => resetInputPassword2;
			set => SetProperty(ref resetInputPassword2, value);
		}

		string resetPasswordInputCode;
		public string ResetPasswordInputCode
		{
			get => resetPasswordInputCode;
			set => SetProperty(ref resetPasswordInputCode, value);
		}

		ICommand resetPasswordCommand;

		public ICommand ResetPasswordCommand =>
			resetPasswordCommand ??= new Command(ResetPassword);

		private async void ResetPassword()
		{
            try
            {
				// Uses the same password rule as sign-up: both entries must be at least 8
				// characters and identical. Null entries throw and are reported by the catch as a
				// failed reset.
				if (resetInputPassword1.Length < 8 || resetInputPassword2.Length < 8 || resetInputPassword1 != resetInputPassword2)
				{
					await Shell.Current.DisplayAlert("", Settings.IsCN ? "无效的密码, 密码长度至少为8" : "Invalid password, password must be at least 8 characters long.", "OK");
					return;
				}

				var hashedPassword = Utility.ComputeSHA256Hash(resetInputPassword1);
				// The reset sends the address typed in the forgotten-password step, together with
				// the new hash and the mailed code.
				var user = new Models.UserModel
				{
					Email = forgetPasswordInputEmail,
					Password = hashedPassword,
					Code = resetPasswordInputCode
				};

				var response = await UserService.ResetUserPassword(user);
				// Only the status "Reset successful" counts, and any other status is shown as a
				// code problem. On success the screen returns to the login section, then the modal
				// is closed and the stack is popped to its root.
				if (response.Status == "Reset successful")
				{
					await Shell.Current.DisplayAlert("", Settings.IsCN ? "重设密码成功！" : "Password reset successful!", "OK");
					EnableLoginSection = true;
					EnableSignUpSection = false;
					EnableForgetPasswordSection = false;
					EnableResetPasswordSection = false;
					await Shell.Current.Navigation.PopModalAsync();
					await Shell.Current.Navigation.PopToRootAsync();
				}
				else
					await Shell.Current.DisplayAlert("", Settings.IsCN ? "请检查验证码！" : "Please check the verification code!", "OK");
			}
			catch (Exception)
            {
				await Shell.Current.DisplayAlert("", Settings.IsCN ? "重设密码失败" : "Password reset failed.", "OK");
				EnableLoginSection = true;
				EnableSignUpSection = false;
				EnableForgetPasswordSection = false;
				EnableResetPasswordSection = false;
			}
		}

		ICommand goToLoginFromResetPasswordCommand;

		public ICommand GoToLoginFromResetPasswordCommand =>
			goToLoginFromResetPasswordCommand ??= new Command(GoToLoginFromResetPassword);

		private void GoToLoginFromResetPassword()
		{
			EnableLoginSection = true;
			EnableSignUpSection = false;
			EnableForgetPasswordSection = false;
			EnableResetPasswordSection = false;
		}

		Timer _timer;
		int countDownSeconds;

		/// <summary>
		/// Resets the countdown to 30 and disposes any earlier timer, so a second request restarts
		/// the count instead of running two timers. The first tick fires immediately, so ticks at
		/// 0, 1, ..., 29 seconds take the value from 30 down to 0 and re-enable the button about 29
		/// seconds after the request.
		/// </summary>
		private void SetTimer()
        {
			CountDownSeconds = 30;

			_timer?.Dispose();
			_timer = new Timer(OnTimerTick, null, TimeSpan.Zero, TimeSpan.FromSeconds(1));

		}

		/// <summary>
		/// Called by System.Threading.Timer on a thread-pool thread rather than the UI thread, so
		/// the property setters here run on that thread.
		/// </summary>
		private void OnTimerTick(object state)
		{
			CountDownSeconds--;

			if (countDownSeconds <= 0)
			{
				// Stop the timer and enable the button
				_timer.Dispose();
				IsRequestCodeEnabled = true;
			}
		}

		public int CountDownSeconds
        {
			get => countDownSeconds;
			set => SetProperty(ref countDownSeconds, value);
        }

		bool isRequestCodeEnabled;
		public bool IsRequestCodeEnabled
        {
			get => isRequestCodeEnabled;
			set => SetProperty(ref isRequestCodeEnabled, value);
        }

	
		/// <summary>
		/// Set together with EnableMainContent, always to the opposite value, while Login waits on
		/// the service.
		/// </summary>
		bool showLoadingModal;
		public bool ShowLoadingModal
		{
			get => showLoadingModal;
			set => SetProperty(ref showLoadingModal, value);
		}

		bool enableMainContent;
		public bool EnableMainContent
		{
			get => enableMainContent;
			set => SetProperty(ref enableMainContent, value);
		}
	}
}
