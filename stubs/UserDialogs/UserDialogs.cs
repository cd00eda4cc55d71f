// Stand-in for Acr.UserDialogs: AlertAsync and ConfirmAsync hand on to Xamarin.Forms'
// DisplayAlert on the current page; ShowLoading, HideLoading and Toast show their text on the
// Android device through ProgressDialog and Toast.
using System;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Acr.UserDialogs
{
    public enum MaskType
    {
        None,
        Clear,
        Black,
        Gradient
    }

    public class AlertConfig
    {
        public string Title { get; set; }
        public string Message { get; set; }
        public string OkText { get; set; } = "Ok";

        public AlertConfig SetTitle(string title)
        {
            Title = title;
            return this;
        }

        public AlertConfig SetMessage(string message)
        {
            Message = message;
            return this;
        }
    }

    public class ConfirmConfig
    {
        public string Title { get; set; }
        public string Message { get; set; }
        public string OkText { get; set; } = "Ok";
        public string CancelText { get; set; } = "Cancel";
    }

    public class ToastConfig
    {
        public ToastConfig(string message) { Message = message; }

        public string Message { get; }
        public TimeSpan Duration { get; set; } = TimeSpan.FromSeconds(3);
    }

    public interface IUserDialogs
    {
        Task AlertAsync(AlertConfig config, CancellationToken? cancelToken = null);
        Task<bool> ConfirmAsync(ConfirmConfig config, CancellationToken? cancelToken = null);
        void ShowLoading(string title = null, MaskType? maskType = null);
        void HideLoading();
        IDisposable Toast(ToastConfig config);
        IDisposable Toast(string title, TimeSpan? dismissTimer = null);
    }

    public static class UserDialogs
    {
        static IUserDialogs _instance;

        public static IUserDialogs Instance
        {
            get => _instance ?? throw new ArgumentException("UserDialogs.Init was not called");
            set => _instance = value;
        }

        public static void Init(global::Android.App.Activity activity)
        {
            _instance = new UserDialogsImpl(activity);
        }
    }

    class UserDialogsImpl : IUserDialogs
    {
        readonly global::Android.App.Activity _activity;
        global::Android.App.ProgressDialog _laden;

        public UserDialogsImpl(global::Android.App.Activity activity) { _activity = activity; }

        static Page AktuelleSeite()
        {
            Page p = Application.Current.MainPage;
            while (p is NavigationPage n && n.CurrentPage != null)
                p = n.CurrentPage;
            return p;
        }

        /// <summary>
        /// The cancel token is ignored in this stub, so cancelling does not close the dialog as it
        /// does in Acr.UserDialogs.
        /// </summary>
        public Task AlertAsync(AlertConfig config, CancellationToken? cancelToken = null) =>
            AktuelleSeite().DisplayAlert(config.Title, config.Message, config.OkText);

        public Task<bool> ConfirmAsync(ConfirmConfig config, CancellationToken? cancelToken = null) =>
            AktuelleSeite().DisplayAlert(config.Title, config.Message, config.OkText, config.CancelText);

        public void ShowLoading(string title = null, MaskType? maskType = null)
        {
            _laden?.Dismiss();
            _laden = new global::Android.App.ProgressDialog(_activity) { Message = title };
            _laden.Show();
        }

        public void HideLoading()
        {
            _laden?.Dismiss();
            _laden = null;
        }

        public IDisposable Toast(ToastConfig config)
        {
            // The toast always uses Android's long length and ignores Duration, and the returned
            // CancellationTokenSource is unrelated to it, so disposing it does not hide the toast
            // as the one from Acr.UserDialogs does.
            global::Android.Widget.Toast.MakeText(_activity, config.Message, global::Android.Widget.ToastLength.Long).Show();
            return new CancellationTokenSource();
        }

        public IDisposable Toast(string title, TimeSpan? dismissTimer = null) => Toast(new ToastConfig(title));
    }
}
