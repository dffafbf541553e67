/*
 * Code-behind for a page that sends a typed prompt to a view model to generate an image and shows
 * the results in a list. The constructor creates and binds the view model, sets a localized title
 * and hands the view model a scroll callback. Sending clears the entry, and restores the prompt if
 * generation throws.
 */
namespace GptMate.Views;

using System;
using System.Resources;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using GptMate.Resources;
using GptMate.ViewModels;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class ImagePage : ContentPage
{
	ImageViewModel viewModel;

    public ImagePage()
    {
        InitializeComponent();

        // The field and the binding share one instance, so later view model changes reach the XAML
        // bindings.
        BindingContext = viewModel = new ImageViewModel();

        ResourceManager resourcemanager = new ResourceManager(typeof(Translation));
        Title = resourcemanager.GetString("Image_Title");

        // The view model chooses the list index to scroll to.
        viewModel.setupHandler(ScrollToPosition);

        Init();
    }


    void Init()
    {
        if (DeviceInfo.Platform == DevicePlatform.iOS)
        {
            MessageToSend.WidthRequest = 300;
        }

        if (DeviceInfo.Platform == DevicePlatform.Android)
        {
            // Other platforms keep the width set in XAML.
            MessageToSend.WidthRequest =  Settings.ScreenWidth;
        }

    }

    void ScrollToPosition(int position)
    {
        // A group index of -1 means the list is ungrouped.
        MessageListView.ScrollTo(position, -1, Xamarin.Forms.ScrollToPosition.MakeVisible, true);
    }

	async void OnSendClicked(object sender, EventArgs e)
    {
	    var question = MessageToSend.Text;
		MessageToSend.Text = "";

		try
		{
			await this.viewModel.GPT_GenerateImage(question);
		}
		catch (Exception ex)
		{
			// On failure the processing flag is reset and the prompt is put back for resending.
			viewModel.IsProcessing = false;
			MessageToSend.Text = question;
			await Shell.Current.DisplayAlert("", Settings.IsCN ? "请稍后再试" : "Please try again shortly.", "OK");
		}
	}

	private void Entry_Focused(object sender, FocusEventArgs e)
	{
		if (DeviceInfo.Platform == DevicePlatform.iOS)
		{
            // Moves the layout up 300 units over 50 ms; both platforms get the same shift.
            layout.TranslateTo(0, -300, 50);
        }

        if (DeviceInfo.Platform == DevicePlatform.Android)
        {
            layout.TranslateTo(0, -300, 50);
        }
    }


	private void Entry_Unfocused(object sender, FocusEventArgs e)
	{
		if (DeviceInfo.Platform == DevicePlatform.iOS)
		{
            // Returns the layout to its resting position.
            layout.TranslateTo(0, 0, 50);
        }

        if (DeviceInfo.Platform == DevicePlatform.Android)
        {
            layout.TranslateTo(0, 0, 50);
        }
    }

    void ClearBtn_Clicked(object sender, EventArgs e)
    {
        // An empty list clears the CollectionView shown on the page, and the next image is added to it.
        viewModel.ImageMessageList = new();
    }
}
