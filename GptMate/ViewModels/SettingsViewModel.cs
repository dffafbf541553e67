/*
 * Backs the settings page. On creation it restores the saved user and mirrors the chosen model and
 * language in two pairs of mutually exclusive flags. Its commands push the about, help, terms,
 * privacy and account pages, and handle logout and account deletion, both of which end by showing
 * the login page modally. SwitchModel and SwitchLanguage are internal entry points that update
 * Settings and then save the user.
 */
using System;
using Xamarin.Forms;
using Xamarin.Essentials;

namespace GptMate.ViewModels
{
    public class SettingsViewModel : BaseViewModel
	{
        bool isProcessing;
        bool isNotAndroidChina;
        public Command AboutTapped { get; }
        public Command HelpTapped { get; }
        public Command TermsTapped { get; }
        public Command PrivacyTapped { get; }
        public Command LogoutTapped { get; }
        public Command MyAccountTapped { get; }
        public Command DeleteAccountTapped { get; }

        int totalTokens;

        bool isEN;
        bool isCN;
        bool isGPT35;
        bool isGPT4;

        public SettingsViewModel()
		{
            IsProcessing = false;

            AboutTapped = new Command(openAboutPage);
            HelpTapped = new Command(openHelpPage);
            TermsTapped = new Command(openTermsPage);
            PrivacyTapped = new Command(openPrivacy);
            LogoutTapped = new Command(Logout);

            DeleteAccountTapped = new Command(DeleteAccount);
            MyAccountTapped = new Command(openMyAccount);

            RestoreSettings();
        }

        /// <summary>
        /// The action sheet returns the tapped button's text, so the check accepts the confirm
        /// label in either language, and cancel does nothing. A null result or an Id of "000" keeps
        /// the user on this page with a retry alert. Success marks the user logged out and clears
        /// all SecureStorage entries; both success and an exception continue to the modal login
        /// page.
        /// </summary>
        private async void DeleteAccount(object obj)
        {

            var action = await Shell.Current.DisplayActionSheet(Settings.IsCN ? "确定要永久删除帐户吗？" : "Confirm permanent account deletion?", Settings.IsCN ? "取消" : "Cancel", null, Settings.IsCN ? "确定" : "Confirm");

            if(action == "确定" || action == "Confirm")
            {
                try
                {
                    // Raised for the duration of the delete request and lowered on each of its
                    // three exit paths.
                    IsProcessing = true;
                    var deleted = await UserService.DeleteAccount(Settings.CurrentUser);
                    if (deleted == null || deleted.Id == "000")
                    {
                        IsProcessing = false;
                        await Shell.Current.DisplayAlert("", Settings.IsCN ? "请稍后再试" : "Please try again shortly.", "OK");
                        return;
                    }
                    await Shell.Current.DisplayAlert("", Settings.IsCN ? "您的帐户已经删除" : "Your account has been deleted.", "OK");
                    Settings.CurrentUser.IsLogin = false;
                    SecureStorage.RemoveAll();
                    IsProcessing = false;

                }
                catch (Exception)
                {
                    IsProcessing = false;

                }
                var page = new Views.LoginPage();
                await Shell.Current.Navigation.PushModalAsync(page);
            }
        }

        /// <summary>
        /// Called from the constructor as async void, so the flags may be set only after
        /// construction returns, once RetrieveCurrentUserAsync completes. Any model other than
        /// "GPT-3.5" selects GPT-4, and any language other than "CN" selects English.
        /// </summary>
        private async void RestoreSettings()
        {
            await Utility.RetrieveCurrentUserAsync();

            if (Settings.CurrentModel == "GPT-3.5")
            {
                IsGPT35 = true;
                IsGPT4 = false;
            }
            else
            {
                IsGPT35 = false;
                IsGPT4 = true;
            }

			if (Settings.CurrentLanguage == "CN")
			{
				IsCN = true;
				IsEN = false;
			}
			else
			{
				IsCN = false;
				IsEN = true;
			}

		}

		public bool IsNotAndroidChina
        {
            get => isNotAndroidChina;
            set => SetProperty(ref isNotAndroidChina, value);
        }

		public bool IsProcessing
        {
            get => isProcessing;
            set => SetProperty(ref isProcessing, value);
        }

        private async void openAboutPage()
        {
            var page = new Views.AboutPage();
            await Shell.Current.Navigation.PushAsync(page);
        }

        private async void openMyAccount()
        {
            var page = new Views.AccountPage();
            await Shell.Current.Navigation.PushAsync(page);

        }

        private async void openHelpPage()
        {
            var page = new Views.HelpPage();
            await Shell.Current.Navigation.PushAsync(page);
        }

        private async void openTermsPage()
        {
            var page = new Views.TermsPage();
            await Shell.Current.Navigation.PushAsync(page);
        }

        private async void openPrivacy()
        {
            var page = new Views.PrivacyPage();
            await Shell.Current.Navigation.PushAsync(page);
        }

        /// <summary>
        /// Unlike DeleteAccount, this keeps the stored user and only saves it with IsLogin false;
        /// TextViewModel.CheckUserStatus reads that flag to decide whether to show the login page.
        /// </summary>
        private async void Logout()
        {
            var user = Settings.CurrentUser;
            user.IsLogin = false;
            await Utility.StoreCurrentUserAsync();

            var page = new Views.LoginPage();
            await Shell.Current.Navigation.PushModalAsync(page);
        }

        /// <summary>
        /// Any value other than "GPT-3.5" is stored as "GPT-4", so this method only ever writes one
        /// of those two values, and the bound flag pair is updated to match.
        /// </summary>
        internal async void SwitchModel(string model)
        {
            if (model == "GPT-3.5")
            {
                IsGPT35 = true;
                IsGPT4 = false;
                Settings.CurrentModel = "GPT-3.5";
            }
            else
            {
                IsGPT35 = false;
                IsGPT4 = true;
                Settings.CurrentModel = "GPT-4";
            }
            await Utility.StoreCurrentUserAsync();
        }

		/// <summary>
		/// Follows the same pattern for language: "CN", or else "EN", which RestoreSettings maps
		/// back to the same flags.
		/// </summary>
		internal async void SwitchLanguage(string language)
		{
			if (language == "CN")
			{
				IsCN = true;
				IsEN = false;
				Settings.CurrentLanguage = "CN";
			}
			else
			{
				IsCN = false;
				IsEN = true;
				Settings.CurrentLanguage = "EN";
			}

			await Utility.StoreCurrentUserAsync();
		}


		public int TotalTokens
        {
            get => totalTokens;
            set => SetProperty(ref totalTokens, value);
        }

        public bool IsEN
        {
            get => isEN;
            set => SetProperty(ref isEN, value);
        }

        public bool IsCN
        {
            get => isCN;
            set => SetProperty(ref isCN, value);
        }

        public bool IsGPT35
        {
            get => isGPT35;
            set => SetProperty(ref isGPT35, value);
        }

        public bool IsGPT4
        {
            get => isGPT4;
            set => SetProperty(ref isGPT4, value);
        }
    }
}
