/*
 * Base for the view models. It supplies property-change notification and resolves the app's
 * services from the Xamarin.Forms DependencyService. Derived properties store their values through
 * SetProperty, which raises PropertyChanged only when the value actually differs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using GptMate.Services;

using Xamarin.Forms;
using Xamarin.Essentials;

namespace GptMate.ViewModels
{
    public class BaseViewModel : INotifyPropertyChanged
    {
        bool isBusy = false;
        string title = string.Empty;

        /// <summary>
        /// Each access calls DependencyService.Get again rather than caching the service in a
        /// field.
        /// </summary>
        public IUserService<string> UserService => DependencyService.Get<IUserService<string>>();
        public ITextService<string> TextService => DependencyService.Get<ITextService<string>>();
        public IImageService<string> ImageService => DependencyService.Get<IImageService<string>>();
        public IDocService<string> DocService => DependencyService.Get<IDocService<string>>();
        public IAppService<string> AppService => DependencyService.Get<IAppService<string>>();

        public bool IsBusy
        {
            get => isBusy;
            set => SetProperty(ref isBusy, value);
        }

        public string Title
        {
            get => title;
            set => SetProperty(ref title, value);
        }

        protected bool SetProperty<T>(ref T backingStore, T value,
            [CallerMemberName] string propertyName = "",
            Action onChanged = null)
        {
            // Equal values return false without notifying. Reference types compare with their
            // default Equals, so adding an item to the same List instance and assigning it back
            // raises no change.
            if (EqualityComparer<T>.Default.Equals(backingStore, value))
                return false;

            backingStore = value;
            // onChanged runs after the store and before PropertyChanged fires.
            onChanged?.Invoke();
            OnPropertyChanged(propertyName);
            return true;
        }

        #region INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            // Copying the delegate to a local keeps a handler that unsubscribes between the null
            // check and the call from causing a null invocation.
            var changed = PropertyChanged;
            if (changed == null)
                return;

            changed.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
    }
}
