/*
 * Shell page whose content is defined in its paired XAML, loaded by InitializeComponent.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace GptMate
{
    public partial class AppShell : Shell
    {
        public AppShell()
        {
            InitializeComponent();
        }

    }
}
