/*
 * Builds the account page over an AccountViewModel and takes its title from the Translation
 * resources. The constructor keeps the view model in a field so that OnAppearing can call it
 * later.
 */
using GptMate.Resources;
using GptMate.ViewModels;
using Xamarin.Forms;

namespace GptMate.Views
{
    public partial class AccountPage : ContentPage
    {
        AccountViewModel viewModel;

        public AccountPage()
        {
            InitializeComponent();
            BindingContext = viewModel = new AccountViewModel();
            Title = Translation.MyAccount_Title;
        }

        /// <summary>
        /// The balance is fetched each time the page appears.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            viewModel.GetUserTotalAIToken();
        }
    }
}
