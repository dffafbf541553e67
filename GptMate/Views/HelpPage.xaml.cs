/*
 * Xamarin.Forms page whose constructor builds its XAML layout, then sets the title to the
 * localized "Help_Title" string.
 */
using GptMate.Resources;
using System.Resources;
using Xamarin.Forms;

namespace GptMate.Views
{
    public partial class HelpPage : ContentPage
    {
        public HelpPage()
        {
            InitializeComponent();
            ResourceManager _resManager = new ResourceManager(typeof(Translation));
            // The string is looked up for the current UI culture.
            Title = _resManager.GetString("Help_Title");
        }
    }
}
