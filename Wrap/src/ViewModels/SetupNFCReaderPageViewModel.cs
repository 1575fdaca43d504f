/*
 * Backs the NFC reader setup page: it toggles use of the NFC reader, checks and requests NFC
 * permission, and stops and starts the background NFC service around the page. Opening the page
 * stops a running service, and leaving or saving starts it again when Settings.UseNFCReader is on.
 * Turning the toggle on starts a permission check that is not awaited and switches both the toggle
 * and the setting off when permission is denied. Save stores the toggle and goes back with a "New"
 * command.
 */
using Wrap.Helpers;
using Wrap.Properties;
using Wrap.Services;
using CommunityToolkit.Mvvm.Input;

namespace Wrap.ViewModels;

public partial class SetupNFCReaderPageViewModel : BaseViewModel
{
	public override string HelpKeyRef => HelpKeys.ForSlug("setup-nfc");

	private bool _visibleNFC;
	private bool _NFCReader;
	private int _intervalNFC;
	private int _distanceNFC;
	private bool deviceNameChanged;
	private string? deviceName;
	private bool _isBusy;
	private bool _isDeviceNotRegistered;

	public bool VisibleNFC
	{
		get { return _visibleNFC; }
		set { SetProperty(ref _visibleNFC, value); }
	}

	public bool NFCReader
	{
		get { return _NFCReader; }
		set 
		{ 
			SetProperty(ref _NFCReader, value);
			// Not awaited: the setter returns before the permission check finishes.
			_ = PositionNFCChangedMethodAsync();
		}
	}

	public int IntervalNFC
	{
		get { return _intervalNFC; }
		set { SetProperty(ref _intervalNFC, value); }
	}

	public int DistanceNFC
	{
		get { return _distanceNFC; }
		set { SetProperty(ref _distanceNFC, value); }
	}

	public string? DeviceName
	{
		get { return deviceName; }
		set
		{
			SetProperty(ref deviceName, value);
			deviceNameChanged = true;
		}
	}

	public bool IsBusy
	{
		get => _isBusy;
		set => SetProperty(ref _isBusy, value);
	}

	public bool IsDeviceNotRegistered
	{
		get { return _isDeviceNotRegistered; }
		set { SetProperty(ref _isDeviceNotRegistered, value); }
	}

	public SetupNFCReaderPageViewModel()
	{
		Title = AppResources.TitleSetupNFCSnimac;
		// Assigning through the property means a stored "on" value already runs the permission
		// check during construction.
		NFCReader = Settings.UseNFCReader;
		VisibleNFC = Settings.IsNFCAwailable;
	}

	public override void OnNavigatedTo(INavigationParameters parameters)
	{
		base.OnNavigatedTo(parameters);
		// The service is stopped while this page is open; leaving the page starts it again only if
		// the reader is enabled.
		if (App.Services.StatusNFCService() is ServiceStateEnum.Started) App.Services.NFCServiceAction(ServiceAction.Stop);

		// Read on every visit from the API service's IsActiveDevice.
		IsDeviceNotRegistered = !App.ApiService.IsActiveDevice;
	}

	public override void OnNavigatedFrom(INavigationParameters parameters)
	{
		base.OnNavigatedFrom(parameters);
		// Starts the service only when the setting is on and the service is not already running,
		// so a start made by Save is not repeated.
		if (Settings.UseNFCReader && App.Services.StatusNFCService() is not ServiceStateEnum.Started)
		{
			App.Services.NFCServiceAction(ServiceAction.Start);
		}
	}


	[RelayCommand]
	private void Save()
	{
		// The value is stored first because the start check below reads Settings, not the toggle.
		Settings.UseNFCReader = NFCReader;
		if (Settings.UseNFCReader && App.Services.StatusNFCService() is not ServiceStateEnum.Started)
		{
			App.Services.NFCServiceAction(ServiceAction.Start);
		}
		var parameters = new NavigationParameters
		{
			{ "command", NavigationCommand.New }
		};
		// Navigation is started but not awaited.
		_ = NavigationService.GoBackAsync(parameters);
	}
	/// <summary>
	/// Stops the service when it is Started and starts it in any other state, then shows the
	/// resulting status in a toast.
	/// </summary>
	private void NFCServicedMethod()
	{
		var status = App.Services.StatusNFCService();
		switch (status)
		{
			case ServiceStateEnum.Started:
				App.Services.NFCServiceAction(ServiceAction.Stop);
				break;
			default:
				App.Services.NFCServiceAction(ServiceAction.Start);
				break;
		}
		status = App.Services.StatusNFCService();
		ToastMessage.MakeText($"Service NFC {status}");
	}

	private async Task PositionNFCChangedMethodAsync()
	{
		// Only enabling prompts, and only when Settings.CheckPerrmisions is on; turning the reader
		// off never checks anything.
		if (NFCReader && Settings.CheckPerrmisions)
		{
			// Check NFC permission when NFC Reader is enabled
			if (!await CheckPermissionAndRequest())
			{
				// Disable NFC Reader if permission not granted
				NFCReader = false;
				// Setting NFCReader to false re-enters the setter, but that new check returns at
				// once because NFCReader is now false. Clearing the setting stops OnNavigatedFrom
				// from restarting the service.
				Settings.UseNFCReader = false;
				ToastMessage.MakeText(AppResources.PositionNFCDisableMsg + "\n" + AppResources.PositionNFCPermissionSetupMsg, isError: true);
			}
		}
	}

	public async Task<bool> CheckPermissionAndRequest(bool onlyCheck = false)
	{
		// With onlyCheck the status is only read; otherwise a status other than Granted leads to a
		// request. Only Granted returns true.
		var status = await Permissions.CheckStatusAsync<NfcPermission>();

		if (!onlyCheck && status != PermissionStatus.Granted)
		{
			status = await Permissions.RequestAsync<NfcPermission>();
		}
		return status == PermissionStatus.Granted;
	}

	[RelayCommand]
	private async Task AskPermission()
	{
		// Check NFC permission
		if (!await CheckPermissionAndRequest())
		{
			ToastMessage.MakeText(AppResources.PositionNFCDisableMsg + "\n" + AppResources.PositionNFCPermissionSetupMsg, isError: true);
			return;
		}
		
		// After permission is granted, goes back with a Navigate command that names
		// SetupNFCReaderPage.
		await NavigationService.GoBackAsync(new NavigationParameters
		{
			{ "command", NavigationCommand.Navigate },
			{ "navigate", "SetupNFCReaderPage" }
		});
	}


	public bool IsAllowNFCPermission()
	{
		// With permission checks turned off, it reports allowed without asking.
		if (!Settings.CheckPerrmisions)
			return true;
		// Blocks the caller until the check-only status read completes; no request is shown from
		// here.
		return CheckPermissionAndRequest(true).GetAwaiter().GetResult();
	}
}
