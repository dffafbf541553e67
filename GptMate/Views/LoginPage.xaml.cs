/*
 * Login page that makes a new view model its binding context and copies the terms checkbox state
 * into that view model's AgreeTerms flag.
 */
using GptMate.ViewModels;
using Xamarin.Forms;

namespace GptMate.Views;

public partial class LoginPage : ContentPage
{
    LoginViewModel viewModel;

    public LoginPage()
    {
        InitializeComponent();
        // The field and the binding context hold one instance, so the checkbox handler changes the
        // object the page's bindings read.
        BindingContext = viewModel = new();
        Title = "GPT Mate";
    }

    public void CheckBoxTerms_CheckedChanged(object sender, CheckedChangedEventArgs e)
    {
        if (e.Value)
        {
            viewModel.AgreeTerms = true;
        }
        else
        {
            viewModel.AgreeTerms = false;
        }
    }
}
