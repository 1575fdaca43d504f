/*
 * Builds a page that shows either a permission prompt or the NFC setup controls, and in setup mode
 * disables the enable switch when NFC hardware is reported unavailable.
 */
using Wrap.Helpers;
using Wrap.ViewModels;
using Wrap.Components;

namespace Wrap.Views;
public partial class SetupNFCReaderPage : BaseContentPage
{
    private SetupNFCReaderPageViewModel Model => BindingContext as SetupNFCReaderPageViewModel;
    public SetupNFCReaderPage()
    {
        InitializeComponent();
        BindingContext = new SetupNFCReaderPageViewModel();

        // Must follow the BindingContext assignment, since Model reads it and would otherwise be
        // null.
        var fNeedPermission = !Model.IsAllowNFCPermission();

        stkNeedPermission.IsVisible = fNeedPermission;
        stkSetup.IsVisible = !fNeedPermission;

        if (!fNeedPermission)
        {
            var fNFCAwailable = Settings.IsNFCAwailable;

            lblHWNotAwailable.IsVisible = !fNFCAwailable;
            schEnableNFC.IsEnabled = fNFCAwailable;
        }
    }
}
