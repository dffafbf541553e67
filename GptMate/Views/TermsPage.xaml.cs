/*
 * Builds the terms page, binding it to a new TermsViewModel and taking its title from the
 * Translation resources.
 */
using System.Resources;
using GptMate.ViewModels;
using GptMate.Resources;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace GptMate.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class TermsPage : ContentPage
	{
		private TermsViewModel viewModel;

		public TermsPage()
		{
			InitializeComponent();
			BindingContext = viewModel = new TermsViewModel();
			
			// Set title from resources
			var resourceManager = new ResourceManager(typeof(Translation));
			// Looked up for the current UI culture; a missing key gives a null title.
			Title = resourceManager.GetString("Terms_Title");
		}
	}
}
