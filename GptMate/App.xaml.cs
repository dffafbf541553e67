/*
 * Boots the Xamarin.Forms application by registering the service classes with DependencyService,
 * building the shell page and recording the main display's size in Settings. When the app sleeps,
 * it writes the token and Azure OpenAI connection values from Settings to SecureStorage. On resume
 * it reads them back and then re-initializes the view model.
 */
using GptMate.Services;
using GptMate.ViewModels;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace GptMate
{
    public partial class App : Application
    {
        private AppViewModel viewModel;

        public App()
        {
            InitializeComponent();

            // Registration happens before AppViewModel and AppShell are constructed, so anything
            // they resolve from DependencyService is already available.
            DependencyService.Register<UserService>();
            DependencyService.Register<TextService>();
            DependencyService.Register<ImageService>();
            DependencyService.Register<DocService>();
            DependencyService.Register<AppService>();

            viewModel = new AppViewModel();

            MainPage = new AppShell();
            ReadScreenSize();
        }

        private void ReadScreenSize()
        {
            // MainDisplayInfo reports width and height in pixels, not device-independent units.
            DisplayInfo displayInfo = DeviceDisplay.MainDisplayInfo;
            Settings.ScreenWidth = displayInfo.Width;
            Settings.ScreenHeight = displayInfo.Height;
        }

        protected override void OnStart()
        {
        }

        protected async override void OnSleep()
        {
            base.OnSleep();
            // Each value is stored under its property name, matching the keys read back in
            // OnResume.
            await SecureStorage.SetAsync(nameof(Settings.TempToken), Settings.TempToken);
            await SecureStorage.SetAsync(nameof(Settings.AzureOpenAIEndPoint), Settings.AzureOpenAIEndPoint);
            await SecureStorage.SetAsync(nameof(Settings.AzureOpenAIKey), Settings.AzureOpenAIKey);
            await SecureStorage.SetAsync(nameof(Settings.AzureOpenAIDeploymentName), Settings.AzureOpenAIDeploymentName);
        }

        protected async override void OnResume()
        {
            base.OnResume();
            // GetAsync yields null for a key never stored. The reads are awaited in turn, so Init
            // runs only after all four settings are assigned.
            Settings.TempToken = await SecureStorage.GetAsync(nameof(Settings.TempToken));
            Settings.AzureOpenAIEndPoint = await SecureStorage.GetAsync(nameof(Settings.AzureOpenAIEndPoint));
            Settings.AzureOpenAIKey = await SecureStorage.GetAsync(nameof(Settings.AzureOpenAIKey));
            Settings.AzureOpenAIDeploymentName = await SecureStorage.GetAsync(nameof(Settings.AzureOpenAIDeploymentName));
            viewModel.Init();
        }
    }
}
