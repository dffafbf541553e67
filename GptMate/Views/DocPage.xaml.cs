/*
 * Page that binds a DocViewModel, titles itself from the Translation resources, and passes send
 * clicks to the view model's upload.
 */
using System;
using GptMate.ViewModels;
using Xamarin.Forms;

namespace GptMate.Views
{
    public partial class DocPage : ContentPage
    {
        DocViewModel viewModel;

        public DocPage()
        {
            InitializeComponent();
            // The field and BindingContext hold one instance, so clicks reach the view model the
            // XAML binds to.
            BindingContext = viewModel = new DocViewModel();
            var rm = new System.Resources.ResourceManager(typeof(Resources.Translation));
            Title = rm.GetString("Doc_Title");
        }

        private void OnSendClicked(object sender, EventArgs e)
        {
            try
            {
                viewModel.uploadDoc();
                
            }
            catch (Exception ex)
            {
            }
        }

    }
}
