/*
 * Loads the privacy page's XAML layout, then sets the page title from the Translation resource
 * strings.
 */
using Xamarin.Forms;

namespace GptMate.Views
{
    public partial class PrivacyPage : ContentPage
    {
        public PrivacyPage()
        {
            InitializeComponent();
            
            var resourceManager = new System.Resources.ResourceManager(typeof(Resources.Translation));
            // GetString looks up the current UI culture's translation, so the title follows the
            // device language.
            Title = resourceManager.GetString("Privacy_Title");
        }
    }
}
