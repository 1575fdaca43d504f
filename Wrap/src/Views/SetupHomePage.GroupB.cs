namespace Wrap.Views;

public partial class SetupHomePage
{
    // Switches of the settings list, assigned by BuildSetupLayout.
    private Switch DebugMode;
    private Switch UnattendMode;

    /// <summary>
    /// The debug rows show by the view model's IsDebugMode (on in debug mode, or after five taps
    /// on the header); the page has nothing more to decide before its view model arrives.
    /// </summary>
    private void CheckIfNeedDebugMode()
    {
    }
}
