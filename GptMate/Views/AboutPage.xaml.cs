/*
 * Builds the About page, binds it to a new AboutViewModel and takes its title from the Translation
 * resources.
 */
using GptMate.Resources;
using GptMate.ViewModels;
using Xamarin.Forms;

namespace GptMate.Views
{
    public partial class AboutPage : ContentPage
    {
        public AboutPage()
        {
            InitializeComponent();
            BindingContext = new AboutViewModel();
            Title = Translation.About_Title;
        }
    }
}
