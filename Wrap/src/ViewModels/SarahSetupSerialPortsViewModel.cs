/*
 * Lists the serial ports reported by SerialPortProbe so the user can pick one and hand it back to
 * the previous page. Each navigation to the page reruns RefreshData, which rebuilds the list in
 * place and sets NoPortsFound. Choose returns the selection under the "serialPort" key, and does
 * nothing while no port is selected.
 */
using CommunityToolkit.Mvvm.Input;
using Wrap.Helpers;
using Wrap.Properties;
using System.Collections.ObjectModel;
using Wrap.Services;

namespace Wrap.ViewModels
{
	public partial class SarahSetupSerialPortsViewModel : BaseViewModel
	{
		private SerialPortItem selectedSerialPort;
		private ObservableCollection<SerialPortItem> _serialPorts;
		private bool noPortsFound;

		public override string HelpKeyRef => HelpKeys.ForSlug("sarah-serialports");

		public SarahSetupSerialPortsViewModel()
		{
			Title = AppResources.TitleSerialPorts;
		}

        public override void OnNavigatedTo(INavigationParameters parameters)
        {
            base.OnNavigatedTo(parameters);
            RefreshData();
        }

        public SerialPortItem SelectedSerialPort
		{
			get => selectedSerialPort;
			set => SetProperty(ref selectedSerialPort, value);
		}

		public ObservableCollection<SerialPortItem> SerialPorts
		{
			// The ??= makes the getter create an empty collection on first read, and again after
			// null is assigned, so RefreshData can call Clear and Add without a null check.
			get => _serialPorts ??= [];

			set => SetProperty(ref _serialPorts, value);
		}

		public bool NoPortsFound
		{
			get => noPortsFound;
			set => SetProperty(ref noPortsFound, value);
		}

		[RelayCommand]
		public void Choose()
		{
			if (SelectedSerialPort is null)
				return;

			var navigationParameters = new NavigationParameters
			{
				{ "serialPort", SelectedSerialPort},
			};
			NavigationService.GoBackAsync(navigationParameters);
		}

		[RelayCommand]
		void RefreshData()
		{
			// The same collection is cleared and refilled rather than replaced, so views bound to
			// it follow the change through its collection notifications.
			SerialPorts.Clear();
			foreach (var item in SerialPortProbe.GetPorts())
				SerialPorts.Add(item);
			// An empty probe result, zero ports, sets the flag to true, while any found port sets
			// it to false.
			NoPortsFound = SerialPorts.Count == 0;
		}
	}
}
