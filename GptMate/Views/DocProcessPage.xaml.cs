/*
 * Shows one document through a view model that serves as binding context, reloads its stored
 * prompt and result whenever the page appears, and hands the send action to it.
 */
using GptMate.Models;
using GptMate.Resources;
using GptMate.ViewModels;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace GptMate.Views
{
    public partial class DocProcessPage : ContentPage
    {
        private DocProcessViewModel viewModel;

        /// <summary>
        /// Init page with gpt document model
        /// </summary>
        /// <param name="doc">input gpt document</param>
        public DocProcessPage(GptDocument doc)
        {
            InitializeComponent();
            // The field and the bindings share one instance, so later calls update what the page
            // shows.
            this.BindingContext = viewModel = new DocProcessViewModel(doc);
            this.Title = Translation.DocProcess_Title;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Runs on every appearance, not only the first.
            viewModel.RetrieveExistingPromptAndResult();
        }

        private void OnSendClicked(object sender, EventArgs e)
        {
            // Any exception from processing ends here with no message shown.
            try
            {
                this.viewModel.ProcessDoc();
            }
            catch (Exception)
            {

            }
        }
    }
}
