/*
 * Connects a web view page to navigation, connectivity and app services. On navigation, a Navigate
 * command's URL is passed to the view through the NavigateBrowserTo event. The view calls the
 * internal methods for refresh, logout and scanner jobs. Offline state is kept in IsOffline:
 * RefreshBrowser sets it from IsInternet, and it is cleared again when the connectivity handler
 * sees internet return or the API-availability timer reports success. The connectivity handler is
 * subscribed only between OnNavigatedTo and OnNavigatedFrom. InvokeAction and InvokeFunction run
 * work on the main thread.
 */
using System.Diagnostics;
using Wrap.Helpers;
using Wrap.Services;
using Microsoft.Extensions.Logging;
using CommunityToolkit.Mvvm.Input;

namespace Wrap.ViewModels
{
    public partial class WebViewPageViewModel : BaseViewModel
    {
        private const string TAG = nameof(WebViewPageViewModel);
        public delegate void NavigateBrowserToHandler(object sender, string url);
        /// <summary>
        /// Raised by OnNavigateBrowserTo with the URL the view should load.
        /// </summary>
        public event NavigateBrowserToHandler NavigateBrowserTo;
        /// <summary>
        /// Set by the view and invoked on each refresh when not null.
        /// </summary>
        public Action RefreshDataModel;
        public Action ClosePopup;
        public Action<string> OpenPopup;
        /// <summary>
        /// Created by StartWebAvailable, and each restart replaces the cancellation source.
        /// </summary>
        Timer timerWebAvailable;
        CancellationTokenSource tokenWebAvailableSource;

        public WebViewPageViewModel()
        {
            Title = string.Empty; Url = string.Empty;

            var foo = IsInternet;
        }

        /// <summary>
        /// Acts only when the page is marked offline and internet is back: it clears IsOffline,
        /// reloads through RefreshDataModel and clears IsRefreshing. Otherwise it does nothing.
        /// </summary>
        private void WebViewPageViewModel_IsInternetChanged(object sender, bool e)
        {
            if (IsOffline && IsInternet)
            {
                if (IsOffline) { IsOffline = false; }
                if (RefreshDataModel != null) { RefreshDataModel(); }
                IsRefreshing = false;
            }
        }

        public void OnNavigateBrowserTo(object sender, string e)
        {
            NavigateBrowserTo?.Invoke(sender, e);
        }

        /// <summary>
        /// The RelayCommand attribute generates RefreshBrowserCommand. IsOffline is reset first and
        /// set again only without internet, so afterwards IsOffline equals !IsInternet.
        /// RefreshDataModel runs in either case.
        /// </summary>
        [RelayCommand]
        void RefreshBrowser()
        {
            if (IsOffline) { IsOffline = false; }
            if (!IsInternet) { IsOffline = true; }
            if (RefreshDataModel != null) { RefreshDataModel(); }
            IsRefreshing = false;
        }

        /// <summary>
        /// Queues the action and returns at once. The try covers only the scheduling call, not
        /// exceptions the action throws later on the main thread.
        /// </summary>
        public void InvokeAction(Action action)
        {
            try
            {
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    action();
                });
            }
            catch (Exception ex) { Trace.WriteLine(ex); }
        }

        /// <summary>
        /// Runs func on the main thread and blocks the caller on Task.Result until it finishes. An
        /// exception from func surfaces from Result, is traced, and the caller gets default(T),
        /// such as null or false.
        /// </summary>
        internal T InvokeFunction<T>(Func<T> func)
        {
            try
            {
                var tcs = new TaskCompletionSource<T>();
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    try
                    {
                        var result = func();
                        tcs.SetResult(result);
                    }
                    catch (Exception ex) { tcs.SetException(ex); }
                });
                return tcs.Task.Result;
            }
            catch (Exception ex) { Trace.WriteLine(ex); }
            return default(T);
        }

        /// <summary>
        /// Because this is async void, callers can't await it or catch its errors. With logout it
        /// goes back with a Navigate command to the sign-in route, otherwise it does a plain back
        /// navigation. Any failure falls back to the home route.
        /// </summary>
        public async void CloseView(bool logout = false)
        {
            try
            {
                if (logout)
                {
                    var navParams = new NavigationParameters
                    {
                        { "command", NavigationCommand.Navigate },
                        { "navigate", "//SignInPage" }
                    };
                    await NavigationService.GoBackAsync(navParams);
                    return;
                }
                await NavigationService.GoBackAsync(null);
            }
            catch (System.Exception err)
            {
                Trace.WriteLine(err);
                try { await NavigationService.NavigateToAsync("//HomePage", null); } catch (System.Exception ex) { Trace.WriteLine(ex); }
            }
        }

        public override void OnNavigatedTo(INavigationParameters parameters)
        {
            // OnNavigatedFrom removes this handler. An extra subscription without a matching
            // removal would make the handler run twice per change.
            IsInternetChanged += WebViewPageViewModel_IsInternetChanged;

            base.OnNavigatedTo(parameters);
            var command = parameters?.GetNavigationCommand();
            // Only a Navigate command with a non-null navigateUrl sends a URL to the browser, and
            // every other case is only logged.
            if (command == NavigationCommand.Navigate)
            {
                var navigateUrl = parameters.GetValue<string>("navigateUrl");
                if (navigateUrl != null) { OnNavigateBrowserTo(this, navigateUrl); }
                else { LogTools.LogWarning(TAG, "OnNavigatedTo: command=Navigate, ale navigateUrl chyba"); }
            }
            else { LogTools.LogInfo(TAG, $"OnNavigatedTo bez Navigate commandu (command={command?.ToString() ?? "null"})"); }
        }

        public override void OnNavigatedFrom(INavigationParameters parameters)
        {
            IsInternetChanged -= WebViewPageViewModel_IsInternetChanged;

            base.OnNavigatedFrom(parameters);
        }

        public override void Destroy()
        {
            timerWebAvailable?.Dispose();
            base.Destroy();
        }

        /// <summary>
        /// Polls the API only when the device has internet but the page is still offline. A
        /// previous timer's token is cancelled before a new source and timer replace it.
        /// </summary>
        internal void StartWebAvailable()
        {
            if (IsInternet && IsOffline)
            {
                if (timerWebAvailable != null) { tokenWebAvailableSource?.Cancel(); }
                tokenWebAvailableSource = new CancellationTokenSource();
                timerWebAvailable = CheckApiAvailable.CheckApiAvailableTimer(WebAvailable, tokenWebAvailableSource, 60, 3500, 2000);
            }
        }

        /// <summary>
        /// On success it cancels polling and, if still offline with internet, queues RefreshBrowser
        /// on the main thread.
        /// </summary>
        void WebAvailable(bool isAvailable, string message)
        {
            App.Log?.LogInformation($"API Available {isAvailable}, {message}");
            if (isAvailable)
            {
                if (timerWebAvailable != null) { tokenWebAvailableSource?.Cancel(); }
                if (IsOffline && IsInternet)
                {
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        RefreshBrowser();
                    });
                }
            }
        }

        internal void SetRefreshView(bool refreshEnables = false)
        {
            IsEnabledRefresh = refreshEnables;
        }

        /// <summary>
        /// Signs out through the API, clears the saved login GUID and the current user, then closes
        /// the view with logout routing. If any step throws, the later steps are skipped and the
        /// exception is only logged.
        /// </summary>
        internal async void LogoutUser()
        {
            try
            {
                await App.ApiService.LogoutUserAsync();
                Settings.AlwaysLoginUserGuid = string.Empty;
                PersonService.ClearUser();
                CloseView(true);
            }
            catch (Exception ex) { LogTools.LogWarning(TAG, ex?.ToString()); }
        }

        internal void LockScreen()
        {
        }

        internal void ReloadView()
        {
            RefreshBrowser();
        }

        /// <summary>
        /// The scanner and job wrappers forward to the app service and log failures instead of
        /// rethrowing them.
        /// </summary>
        internal void SarahJobExecute(string data, string tag)
        {
            try
            {
                App.Services.SarahServiceJob(data, tag);
            }
            catch (Exception ex) { LogTools.LogWarning(TAG, ex?.ToString()); }
        }

        internal void SarahScannerReadData()
        {
            try
            {
                App.Services.SarahServiceScannerReadData();
            }
            catch (Exception ex) { LogTools.LogWarning(TAG, ex?.ToString()); }
        }

        internal bool SarahIsScannerReadData()
        {
            try
            {
                // A thrown exception yields false, the same as a "no data" answer.
                return App.Services.SarahServiceIsScannerReadData();
            }
            catch (Exception ex) { LogTools.LogWarning(TAG, ex?.ToString()); }
            return false;
        }

        string _url;
        public string Url
        {
            get => _url;
            set => SetProperty(ref _url, value);
        }

        bool _isRefreshing;
        public bool IsRefreshing
        {
            get => _isRefreshing;
            set => SetProperty(ref _isRefreshing, value);
        }

        /// <summary>
        /// Refresh starts enabled, and SetRefreshView disables it unless it is passed true.
        /// </summary>
        bool _isEnabledRefresh=true;
        public bool IsEnabledRefresh
        {
            get => _isEnabledRefresh;
            set => SetProperty(ref _isEnabledRefresh, value);
        }

        bool _isLoading;
        public bool IsLoading
        {
            get => _isLoading;
            set => SetProperty(ref _isLoading, value);
        }

        /// <summary>
        /// Gates StartWebAvailable and the reconnection handler, which both act only while this is
        /// true.
        /// </summary>
        bool _isOffline;
        public bool IsOffline
        {
            get => _isOffline;
            set => SetProperty(ref _isOffline, value);
        }

        bool _isLoadingTab=true;

        public bool IsLoadingTab
        {
            get => _isLoadingTab;
            set => SetProperty(ref _isLoadingTab, value);
        }
    }
}
