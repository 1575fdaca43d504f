namespace Wrap.ViewModels;

public partial class SetupBackupPageViewModel
{
    // The message labels of SetupBackupPage.xaml, named by nameof() in the messages.
    private const string EntErrorMsg = nameof(EntErrorMsg);
    private const string EntFinalMsg = nameof(EntFinalMsg);
    private const string EntProgressMsg = nameof(EntProgressMsg);
}
