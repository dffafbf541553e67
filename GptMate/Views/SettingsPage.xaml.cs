using GptMate.ViewModels;

using Xamarin.Essentials;
using Xamarin.Forms;
using QRCoder;
using SkiaSharp;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Xaml;
using System.Resources;
using GptMate.Resources;

namespace GptMate.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SettingsPage : ContentPage
    {
        SettingsViewModel viewModel;

        public SettingsPage()
        {
            InitializeComponent();

            BindingContext = viewModel = new SettingsViewModel();

            // The title comes from the Translation resources at construction, so it follows the
            // culture in effect when the page is built.
            var resourceManager = new ResourceManager(typeof(Translation));
            Title = resourceManager.GetString("Settings_Title");
        }


        void LanguageRadioButton_CheckedChanged(object sender, CheckedChangedEventArgs e)
        {
            RadioButton radioButton = sender as RadioButton;
            // CheckedChanged also fires on the button being unchecked, so only the newly checked
            // one switches the language.
            if (radioButton != null && e.Value)
            {
                // TabIndex picks the language: the XAML sets 1 on the English button and 2 on the
                // Chinese button, and both buttons share this handler.
                var index = radioButton.TabIndex;
                if(index == 1){
                    viewModel.SwitchLanguage("EN");
                }
                if(index == 2){
                    viewModel.SwitchLanguage("CN");
                }
            }
        }
        void ModelRadioButton_CheckedChanged(object sender, CheckedChangedEventArgs e)
        {
            RadioButton radioButton = sender as RadioButton;
            if (radioButton != null && e.Value)
            {
                var index = radioButton.TabIndex;
                if(index == 3){
                    viewModel.SwitchModel("GPT-3.5");
                }
                if(index == 4){
                    viewModel.SwitchModel("GPT-4");
                }
            }
        }
    }
}
