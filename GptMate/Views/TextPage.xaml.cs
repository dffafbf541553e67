/*
 * Code-behind for a chat page. The constructor binds a new TextViewModel, sets a localized title
 * and gives the view model a callback that scrolls the message list. Sending clears the input,
 * awaits the view model's GPT call and then AfterCompletion. Any exception restores the question
 * and shows an alert. Focusing the entry slides the layout up, and unfocusing slides it back.
 */
using GptMate.ViewModels;
using System;
using System.Text;
using Xamarin.Forms;
using Xamarin.Essentials;
using GptMate.Resources;

namespace GptMate.Views
{
    public partial class TextPage : ContentPage
    {
        /// <summary>
        /// One instance serves as both the BindingContext and the target of code-behind calls, so
        /// both act on the same state.
        /// </summary>
        private readonly TextViewModel viewModel;

        public TextPage()
        {
            InitializeComponent();

            BindingContext = viewModel = new TextViewModel();

            var rm = new System.Resources.ResourceManager(typeof(Translation));
            // ResourceManager.GetString resolves the key against the current UI culture.
            Title = rm.GetString("Chat_Title");

            //Setup this page with view model
            viewModel.setupHandler(this.ScrollToPosition);

            //Init Me
            Init();

        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
        }

        private void Init()
        {
         
            if (DeviceInfo.Platform == DevicePlatform.iOS)
            {
                // Only iOS and Android set a width: a fixed 300 on iOS, Settings.ScreenWidth on
                // Android. Other platforms keep the XAML value.
                this.MessageToSend.WidthRequest = 300;
             

            }
            if (DeviceInfo.Platform == DevicePlatform.Android)
            {
                this.MessageToSend.WidthRequest = Settings.ScreenWidth;
            }


        }


        private void ScrollToPosition(int position)
        {
            // The view model calls this through the handler registered in the constructor and
            // supplies the index.
            this.MessageListView.ScrollTo(position);
        }

        // Run when the send button clicked
        private async void OnSendClicked(object sender, EventArgs e)
        {
            // Get Message and clear the Editor
            if (MessageToSend.Text.Length == 0)
            {
                // Empty input returns before the view model is touched.
                return;
            }

            var question = MessageToSend.Text;
            MessageToSend.Text = "";

            try
            {
                // GPT
                await viewModel.GPT(question);

                // Runs only if GPT completed without throwing; a failure of either step is told
                // to the user and the question goes back in the box.
                await viewModel.AfterCompletion(question);
            }
            catch (Exception)
            {
                // Resets IsProcessing and puts the unsent question back in the box. The alert text
                // is Chinese or English depending on Settings.IsCN.
                viewModel.IsProcessing = false;
                MessageToSend.Text = question;
                await Shell.Current.DisplayAlert("", Settings.IsCN ? "请稍后再试" : "Please try again shortly.", "OK");
            }

        }



        private void Entry_Focused(object sender, FocusEventArgs e)
        {

            if (DeviceInfo.Platform == DevicePlatform.iOS)
            {
                // Both platforms move the layout 300 units up over 50 ms. Other platforms do not
                // move it.
                layout.TranslateTo(0, -300, 50);


            }
            if (DeviceInfo.Platform == DevicePlatform.Android)
            {
                layout.TranslateTo(0, -300, 50);

            }
        }

        private void Entry_Unfocused(object sender, FocusEventArgs e)
        {
            if (DeviceInfo.Platform == DevicePlatform.iOS)
            {
                // Returns the layout to its original position over 50 ms, undoing the shift made
                // on focus.
                layout.TranslateTo(0, 0, 50);


            }
            if (DeviceInfo.Platform == DevicePlatform.Android)
            {
                layout.TranslateTo(0, 0, 50);

            }
        }
    }
}
