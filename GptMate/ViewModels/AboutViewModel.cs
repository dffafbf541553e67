/*
 * Holds the installed app's version string, read once from AppInfo at construction; setting it
 * later raises no change notification.
 */
using GptMate.Models;
using Xamarin.Forms;
using Xamarin.Essentials;

namespace GptMate.ViewModels
{
    public class AboutViewModel : BaseViewModel
    {
        public string VersionNumber
        {
            get;
            set;
        }

        public AboutViewModel()
        {
            VersionNumber = AppInfo.VersionString;
        }
    }
}
