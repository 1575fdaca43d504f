/*
 * Backs a page that shows the service's log lines and offers commands to start, stop or
 * reconfigure the service, import a legacy configuration, open setup pages and send logs.
 * OnNavigatedTo sets _isActive and subscribes to ServerManager.LogDataChanged, and OnNavigatedFrom
 * undoes both. Every refresh runs through RefreshLogData on the main thread and then
 * UpdateDisplayedLogs. That method keeps _allLogs, DisplayedLogData and _currentDisplayCount in
 * step, and UpdateHasMore derives the "load more" state from them. The serviceStarted flag carries
 * a pending restart from NavSetup to the next OnNavigatedTo.
 */
using System.Diagnostics;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;
using Wrap.Helpers;
using Wrap.Properties;
using Wrap.Services;
using Wrap.Views;
using System.Collections.ObjectModel;
using Microsoft.Maui.ApplicationModel;

namespace Wrap.ViewModels
{
    public partial class SarahLogPageViewModel : BaseViewModel
    {
        /// <summary>
        /// Last full snapshot from GetLogData. UpdateDisplayedLogs treats index 0 as the newest
        /// line, because new lines are counted as those that appear before the previous first line.
        /// </summary>
        private List<string> _allLogs = new List<string>();
        /// <summary>
        /// Target number of visible lines. After each rebuild it is set to the real count shown,
        /// and it grows when new lines arrive.
        /// </summary>
        private int _currentDisplayCount = 20;
        /// <summary>
        /// True only between OnNavigatedTo and OnNavigatedFrom. RefreshLogData checks it both
        /// before and inside the queued main-thread callback, because that callback can run after
        /// the page is left.
        /// </summary>
        private bool _isActive = false;
        private bool _isAutoRefreshPaused = false;
        /// <summary>
        /// Set by NavSetup when it stopped a running service, so that the next OnNavigatedTo
        /// restarts it once. ImportSettings clears it because it restarts the service itself.
        /// </summary>
        private bool serviceStarted = false;

        public override string? HelpKeyRef => HelpKeys.ForSlug("sarah-logpage");

        private const int INITIAL_LOG_COUNT = 20;
        private const int LOAD_MORE_COUNT = 20;

        public SarahLogPageViewModel()
        {
            Title = AppResources.POSManazer;
        }

        /// <summary>
        /// Zastaví automatické obnovovanie logov (pre manuálnu pauzu)
        /// </summary>
        public bool IsAutoRefreshPaused
        {
            get => _isAutoRefreshPaused;
            set
            {
                SetProperty(ref _isAutoRefreshPaused, value);
                // AutoRefreshIcon is computed from this value, so the binding has to be told
                // separately.
                OnPropertyChanged(nameof(AutoRefreshIcon));
            }
        }

        /// <summary>
        /// Vráti ikonu pre pause/play button auto-refreshu
        /// </summary>
        public string AutoRefreshIcon => IsAutoRefreshPaused ? "play_arrow" : "pause";

        /// <summary>
        /// Prepne stav automatického refreshu (pauza/play)
        /// </summary>
        [RelayCommand]
        private void ToggleAutoRefresh()
        {
            // Pausing blocks only event-driven refreshes; RefreshData passes isManualRefresh and
            // still works while paused.
            IsAutoRefreshPaused = !IsAutoRefreshPaused;
        }

        public override void OnNavigatedTo(INavigationParameters parameters)
        {
            base.OnNavigatedTo(parameters);

            // A failed load takes precedence, so the backup-recovery warning is shown only when
            // loading did not fail.
            if (SarahSettingsMethods.IsLoadFailed)
            {
                OnDisplayMessage(string.Empty, AppResources.SarahConfigLoadFailed, TraceEventType.Error);
            }
            else if (SarahSettingsMethods.IsRecoveredFromBackup)
            {
                OnDisplayMessage(string.Empty, AppResources.SarahConfigRecoveredFromBackup, TraceEventType.Warning);
            }

            // Returning here leaves _isActive false and skips the event subscription, so a later
            // OnNavigatedFrom only removes a handler that was never added.
            if (!Settings.Sarah.NoWizard && !SarahSettingsMethods.IsSetting)
            {
                Wizzard();
                return;
            }

            if (parameters.GetNavigationCommand() == NavigationCommand.New)
            {
                ReloadSarahConfigService();
            }

            // The flag is cleared first so that the restart is tried once per return. The state is
            // checked again after the one-second delay, so the service is not started twice if
            // something else started it in the meantime.
            if (serviceStarted)
            {
                serviceStarted = false;
                if (!isServiceRunning)
                {
                    Task.Delay(1000).ContinueWith(_ =>
                    {
                        if (!isServiceRunning)
                        {
                            StartService();
                        }
                    });
                }
            }

            _isActive = true;
            // Paired with the removal in OnNavigatedFrom; adding the handler on every visit
            // without removing it would attach it repeatedly.
            Sarah.ProcessingData.ServerManager.LogDataChanged += RefreshLogData;
            // Must follow _isActive = true, otherwise RefreshLogData returns without loading
            // anything.
            RefreshData();

            // When a FileListItem arrives under "filePicked", that file is sent through EmailLogs
            // after the log view is loaded.
            var file = parameters.GetValue<FileListItem>("filePicked");
            if (file != null)
            {
                EmailLogs(file);
            }
        }

        public override void OnNavigatedFrom(INavigationParameters parameters)
        {
            // Cleared before unsubscribing so that main-thread callbacks already queued return
            // without touching the collection.
            _isActive = false;
            Sarah.ProcessingData.ServerManager.LogDataChanged -= RefreshLogData;
            base.OnNavigatedFrom(parameters);
        }

        /// <summary>
        /// Queries the service state on every read; nothing is cached.
        /// </summary>
        private bool isServiceRunning => App.Services.SarahServiceState() == ServiceStateEnum.Started;


        [RelayCommand]
        private async void NavSetup()
        {
            // A running service is stopped before setup, and serviceStarted makes OnNavigatedTo
            // restart it when this page is shown again.
            if (isServiceRunning)
            {
                serviceStarted = true;
                StopService();
            }
            await NavigationService.NavigateToAsync("SarahSetupPage");
        }

        [RelayCommand]
        private async void DeviceLocation()
        {
            var navigationParameters = new NavigationParameters
            {
                { "command", NavigationCommand.New }
            };
            await NavigationService.NavigateToAsync("SarahSetupDeviceLocation", navigationParameters);
        }

        [RelayCommand]
        private async void Wizzard()
        {
            var navigationParameters = new NavigationParameters
            {
                { "command", NavigationCommand.None }
            };
            await NavigationService.NavigateToAsync("SarahSetupWizardPage", navigationParameters);
        }

        /// <summary>
        /// Importuje nastavenie posservera / ViaPosu - sam vyhlada legacy konfig
        /// (config/settings.json, alebo @msi.xml), pri nenajdeni sa spyta na subor.
        /// </summary>
        [RelayCommand]
        private async Task ImportSettings()
        {
            // The flow is: find a legacy file, or else let the user pick one (cancelling ends the
            // import); load it and report failure when it gives null; confirm with the device
            // count; stop the service; apply; then restart the service or reload its
            // configuration.
            var svc = new SarahConfigImportService();
            string? file = svc.FindLegacyConfigFile();

            if (string.IsNullOrEmpty(file))
            {
                file = await PickLegacyFileAsync();
                if (string.IsNullOrEmpty(file)) return;
            }

            var data = svc.Load(file);
            if (data == null)
            {
                await DisplayConfirmSafeAsync(AppResources.SarahImportTitle, AppResources.SarahImportFailed, "OK");
                return;
            }

            var confirm = await DisplayConfirmSafeAsync(AppResources.SarahImportTitle,
                string.Format(AppResources.SarahImportConfirmMsg, data.DeviceCount),
                AppResources.Yes, AppResources.No);
            if (!confirm) return;

            // Captured before StopService so the final step knows whether to restart the service
            // or only reload its configuration.
            var wasRunning = isServiceRunning;
            if (wasRunning)
            {
                serviceStarted = false;
                StopService();
            }

            try
            {
                // When Apply throws, the method returns after the message, so a service stopped
                // above stays stopped.
                svc.Apply(data);
            }
            catch (Exception ex)
            {
                Sarah.GlobalSarah.HandleException(ex, false, "Import nastaveni zlyhal");
                await DisplayConfirmSafeAsync(AppResources.SarahImportTitle, AppResources.SarahImportFailed, "OK");
                return;
            }

            if (wasRunning)
            {
                // Unlike OnNavigatedTo, the state is not checked again after the delay.
                Task.Delay(1000).ContinueWith(_ => StartService());
            }
            else
            {
                ReloadSarahConfigService();
            }

            RefreshData();
            ToastMessage.MakeText(AppResources.SarahImportDone, false);
        }

        /// <summary>
        /// Vyber suboru s legacy konfiguraciou (fallback / vlastna cesta, WinUI File Picker).
        /// </summary>
        private static async Task<string?> PickLegacyFileAsync()
        {
            try
            {
                // Only WinUI is given a ".json" filter; no file type is mapped for other
                // platforms.
                var json = new FilePickerFileType(
                    new Dictionary<DevicePlatform, IEnumerable<string>>
                    {
                        { DevicePlatform.WinUI, new[] { ".json" } },
                    });

                var result = await FilePicker.Default.PickAsync(new PickOptions
                {
                    PickerTitle = AppResources.SarahImportPickTitle,
                    FileTypes = json,
                });

                // PickAsync gives null when the user cancels. Caught exceptions also return null,
                // so ImportSettings handles both cases the same way.
                return result?.FullPath;
            }
            catch (Exception ex)
            {
                LogTools.Log?.LogWarning(ex, "Import: vyber suboru zlyhal.");
                return null;
            }
        }


        [RelayCommand]
        private async void PortosSetup()
        {
            var navigationUrl = Settings.Sarah.PortosSetupUrl;
            // UseWebView chooses between the in-app web page (URL passed as "navigateUrl") and the
            // external opener.
            if (Settings.UseWebView)
            {
                var navigationParameters = new NavigationParameters
                {
                    { "command", NavigationCommand.Navigate },
                    { "navigateUrl", navigationUrl }
                };
                await NavigationService.NavigateToAsync("//HomePage/WebViewPage", navigationParameters);
            }
            else
            {
                WebUrl.OpenURL(navigationUrl);
            }
        }

        [RelayCommand]
        private async void EmailLogsPickLog()
        {
            // Flushed first so the files listed by the chooser hold the latest entries.
            App.Services.FlushLogs();
            var logPath = App.Services.GetLogDir() ?? null;
            // Semicolon-separated patterns handed to the chooser page as "fileFilter".
            var fileFilter = "*.log;*.json";
            var navigationParameters = new NavigationParameters
            {
                { "path", logPath },
                { "fileFilter", fileFilter },
                { "command", NavigationCommand.New }
            };
            await NavigationService.NavigateToAsync("BasicChooseFileInDirectoryPage", navigationParameters);
        }

        [RelayCommand]
        private void EmailLogsActual()
        {
            EmailLogs(null);
        }

        /// <summary>
        /// With no file, the in-memory log lines are joined with CRLF and passed to the email
        /// sender. With a file, the file is sent to the web endpoint, and a toast reports the
        /// result.
        /// </summary>
        private async void EmailLogs(FileListItem? file = null)
        {
            // Poslanie aktuálneho controllog  
            if (file == null)
            {
                var logData = string.Join("\r\n", Sarah.ProcessingData.ServerManager.GetLogData().ToArray());

                if (!(await SendLogsTools.SendLogsToEmail(logData)).Response)
                {
                    ToastMessage.MakeText("Nepodarilo sa otvoriť emailového klienta pre odoslanie správy.");
                }
            }
            else
            {
                if (!(await SendLogsTools.SendLogFileToWeb(file)).Response)
                {
                    ToastMessage.MakeText("Nepodarilo sa odoslať údaje od služby.");
                }
                else
                {
                    ToastMessage.MakeText("Údaje boli úspeše odoslané do služby.", false);
                }
            }
        }

        [RelayCommand]
        private void StartStopServer()
        {
            // Acts on the state queried at the moment of the call, so repeated taps alternate
            // between stop and start.
            if (isServiceRunning)
            {
                StopService();
            }
            else
            {
                StartService();
            }
        }

        private void StopService()
        {
            App.Services.SarahServiceAction(ServiceAction.Stop);
        }

        private void StartService()
        {
            App.Services.SarahServiceAction(ServiceAction.Start);
        }

        private void ReloadSarahConfigService()
        {
            App.Services.SarahServiceAction(ServiceAction.ReloadConfig);
        }

        private bool _hasMoreLogs = false;
        private int _remainingLogsCount = 0;
        private int _newLogsCount = 0;
        private ObservableCollection<string>? _displayedLogData;

        public ObservableCollection<string>? DisplayedLogData
        {
            get => _displayedLogData;
            set => SetProperty(ref _displayedLogData, value);
        }

        public bool HasMoreLogs
        {
            get => _hasMoreLogs;
            set => SetProperty(ref _hasMoreLogs, value);
        }

        public int RemainingLogsCount
        {
            get => _remainingLogsCount;
            set => SetProperty(ref _remainingLogsCount, value);
        }

        public int NewLogsCount
        {
            get => _newLogsCount;
            set
            {
                SetProperty(ref _newLogsCount, value);
                // HasNewLogs is derived from this count, so its change is raised as well.
                OnPropertyChanged(nameof(HasNewLogs));
            }
        }

        public bool HasNewLogs => NewLogsCount > 0;

        /// <summary>
        /// Načíta ďalších 20 záznamov
        /// </summary>
        [RelayCommand]
        private void LoadMoreLogs()
        {
            // Appends the next LOAD_MORE_COUNT lines after those already shown. Example with 45
            // lines: 20 shown gives min(40,45)=40 and adds indices 20–39; the next call gives 45
            // and adds 40–44; after that nothing is added and HasMoreLogs becomes false.
            if (_allLogs == null || _allLogs.Count == 0)
                return;

            var currentCount = DisplayedLogData?.Count ?? 0;
            var newDisplayCount = Math.Min(currentCount + LOAD_MORE_COUNT, _allLogs.Count);

            if (DisplayedLogData != null && newDisplayCount > currentCount)
            {
                for (int i = currentCount; i < newDisplayCount; i++)
                {
                    DisplayedLogData.Add(_allLogs[i]);
                }
            }

            _currentDisplayCount = newDisplayCount;
            UpdateHasMore();
        }

        /// <summary>
        /// Aktualizuje displayed logs na základe všetkých novo dostupných logov
        /// </summary>
        private void UpdateDisplayedLogs(List<string> newAllLogs, bool isManualRefresh)
        {
            // The previous snapshot is kept so that its first line can be searched for in the new
            // one.
            var previousAllLogs = _allLogs;
            _allLogs = newAllLogs ?? new List<string>();

            if (_allLogs.Count == 0)
            {
                DisplayedLogData = new ObservableCollection<string>();
                _currentDisplayCount = INITIAL_LOG_COUNT;
                HasMoreLogs = false;
                RemainingLogsCount = 0;
                NewLogsCount = 0;
                return;
            }

            // A first load or a manual refresh rebuilds the list with at least INITIAL_LOG_COUNT
            // lines. Example: with 7 lines available, showCount is 7 and _currentDisplayCount
            // becomes 7.
            var isFirstLoad = (DisplayedLogData == null || DisplayedLogData.Count == 0);
            if (isFirstLoad || isManualRefresh)
            {
                _currentDisplayCount = Math.Max(_currentDisplayCount, INITIAL_LOG_COUNT);
                var showCount = Math.Min(_currentDisplayCount, _allLogs.Count);
                DisplayedLogData = new ObservableCollection<string>(_allLogs.Take(showCount));
                _currentDisplayCount = showCount;
                NewLogsCount = 0;
                UpdateHasMore();
                return;
            }

            // For an automatic refresh, the index of the previous first line in the new list
            // equals the number of lines added in front of it. Example: the old list starts with A
            // and the new list is C, B, A, … so the count is 2.
            int newLogsCountLocal = 0;
            if (previousAllLogs.Count > 0)
            {
                var previousFirst = previousAllLogs[0];
                for (int i = 0; i < _allLogs.Count; i++)
                {
                    if (_allLogs[i] == previousFirst)
                    {
                        newLogsCountLocal = i;
                        break;
                    }
                }

                // A zero index with a different first line means the old first line was not found.
                // The list is rebuilt, keeping the current count.
                if (newLogsCountLocal == 0 && _allLogs[0] != previousFirst)
                {
                    var showCount = Math.Min(_currentDisplayCount, _allLogs.Count);
                    DisplayedLogData = new ObservableCollection<string>(_allLogs.Take(showCount));
                    _currentDisplayCount = showCount;
                    NewLogsCount = 0;
                    UpdateHasMore();
                    return;
                }
            }

            if (newLogsCountLocal > 0)
            {
                // The count grows by the number of new lines so the lines already visible stay in
                // view beneath them. Example: 40 shown plus 2 new gives 42, capped at
                // _allLogs.Count.
                _currentDisplayCount += newLogsCountLocal;
                var showCount = Math.Min(_currentDisplayCount, _allLogs.Count);
                DisplayedLogData = new ObservableCollection<string>(_allLogs.Take(showCount));
                _currentDisplayCount = showCount;
                NewLogsCount = 0;
            }
            else
            {
                NewLogsCount = 0;
            }

            UpdateHasMore();
        }

        private void UpdateHasMore()
        {
            var displayedLogDataCount = DisplayedLogData?.Count ?? 0;
            // Lines in the snapshot beyond those shown. Clamping keeps RemainingLogsCount from
            // going negative if the snapshot shrinks.
            var totalRemaining = _allLogs.Count - displayedLogDataCount;
            HasMoreLogs = totalRemaining > 0;
            RemainingLogsCount = Math.Max(0, totalRemaining);
        }

        [RelayCommand]
        private void RefreshData()
        {
            // Resetting to INITIAL_LOG_COUNT makes a manual refresh collapse any pages added by
            // LoadMoreLogs back to 20 lines.
            _currentDisplayCount = INITIAL_LOG_COUNT;
            NewLogsCount = 0;
            RefreshLogData(this, EventArgs.Empty, isManualRefresh: true);
        }

        /// <summary>
        /// Handler for LogDataChanged; refreshes raised by the event always count as automatic.
        /// </summary>
        private void RefreshLogData(object sender, EventArgs e)
        {
            RefreshLogData(sender, e, isManualRefresh: false);
        }

        private void RefreshLogData(object sender, EventArgs e, bool isManualRefresh)
        {
            if (!_isActive)
                return;

            if (!isManualRefresh && _isAutoRefreshPaused)
                return;

            // The collection and bound properties are replaced on the main thread. Because the
            // callback runs later, _isActive is checked again inside it.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    if (!_isActive)
                        return;

                    var newLogData = Sarah.ProcessingData.ServerManager.GetLogData();
                    UpdateDisplayedLogs(newLogData, isManualRefresh);
                }
                catch (Exception)
                {
                    // Tichý fail - refresh logov je optional operácia
                }
            });
        }
    }
}
