/*
 * Lets the user pick an entry of UsbDevices and return it to the previous page under the
 * "usbDevice" key. While the page is shown, it listens on the default weak-reference messenger for
 * UsbDeviceMessage and reruns RefreshData for each message. It also runs RefreshData once on
 * arrival. Leaving the page removes the listener again.
 */
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Wrap.Helpers;
using Wrap.Properties;
using System;
using System.Collections.ObjectModel;
using Wrap.ModelsMessages;
using Wrap.Services;

namespace Wrap.ViewModels
{
	public partial class SarahSetupUsbDevicesViewModel : BaseViewModel
	{
		private UsbDeviceItem selectedUsbDevice;
		private ObservableCollection<UsbDeviceItem> _usbDevices;

		public override string HelpKeyRef => HelpKeys.ForSlug("sarah-usbdevices");

		public SarahSetupUsbDevicesViewModel()
		{
			Title = AppResources.TitleUSBDevices;
		}

        public override void OnNavigatedTo(INavigationParameters parameters)
        {
            base.OnNavigatedTo(parameters);
            // This messenger throws if one recipient registers the same message type twice, so
            // each arrival must be matched by the UnregisterAll in OnNavigatedFrom before the next
            // arrival.
            WeakReferenceMessenger.Default.Register<UsbDeviceMessage>(this, (r, m) =>
            {
                RefreshData();
            });
            RefreshData();
        }

        public override void OnNavigatedFrom(INavigationParameters parameters)
        {
            // UnregisterAll drops every message type this instance registered, not only
            // UsbDeviceMessage.
            WeakReferenceMessenger.Default.UnregisterAll(this);
            base.OnNavigatedFrom(parameters);
        }

        public UsbDeviceItem SelectedUsbDevice
		{
			get => selectedUsbDevice;
			set => SetProperty(ref selectedUsbDevice, value);
		}

		[RelayCommand]
		public void Choose()
		{
			// With no selection the command returns at once and the page stays open.
			if (SelectedUsbDevice is null)
				return;

			var navigationParameters = new NavigationParameters
			{
				{ "usbDevice", SelectedUsbDevice},
			};
			NavigationService.GoBackAsync(navigationParameters);
		}

		public ObservableCollection<UsbDeviceItem> UsbDevices
		{
			// The ??= makes the getter create an empty collection on first read, and again after
			// null is assigned, so the getter never returns null.
			get => _usbDevices ??= [];

			set => SetProperty(ref _usbDevices, value);
		}

		[RelayCommand]
		void RefreshData()
		{
			RefreshUsbDeviceList(this, EventArgs.Empty);
		}

		private void RefreshUsbDeviceList(object sender, EventArgs e)
		{
		}
	}
}
