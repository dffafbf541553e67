/*
 * Backs the terms page with a lazily created close command that pops the top modal page off the
 * Shell navigation stack.
 */
using System.Windows.Input;
using Xamarin.Forms;

namespace GptMate.ViewModels
{
    public class TermsViewModel : BaseViewModel
    {
       
        ICommand closeCommand;
        public ICommand CloseCommand =>
            closeCommand ??= new Command(ClosePage);

        public TermsViewModel()
        {

        }

        private async void ClosePage()
        {
            await Xamarin.Forms.Shell.Current.Navigation.PopModalAsync();
        }
    }
}
