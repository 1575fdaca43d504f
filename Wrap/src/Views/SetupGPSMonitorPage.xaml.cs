/*
 * Builds the GPS monitor setup page, showing either a permission prompt or the setup controls
 * depending on GPS permission.
 */
namespace Wrap.Views;

public partial class SetupGPSMonitorPage : BaseContentPage
{
	private Wrap.ViewModels.SetupGPSMonitorPageViewModel Model => BindingContext as Wrap.ViewModels.SetupGPSMonitorPageViewModel;

	public SetupGPSMonitorPage()
	{
		InitializeComponent();
		BindingContext = new Wrap.ViewModels.SetupGPSMonitorPageViewModel();
		bool needsPermission = !Model.IsAllowGPSPermission();
		stkNeedPermission.IsVisible = needsPermission;
		stkSetup.IsVisible = !needsPermission;
		if (!needsPermission)
		{
			// Without GPS hardware, the warning label shows and every setup input is disabled.
			bool berified = Settings.IsGPSAwailable;
			lblHWNotAwailable.IsVisible = !berified;
			schEnableGPS.IsEnabled = berified;
			entIntervalGPS.IsEnabled = berified;
			entDistanceGPS.IsEnabled = berified;
			btnServiceWrap.IsEnabled = berified;
			// The GPS service section appears only in debug mode.
			if (!Settings.DebugMode)
			{
				sltServiceGPS.IsVisible = false;
			}
		}
	}
}
