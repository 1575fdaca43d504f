/*
 * Builds the backup and restore page and wires its named controls to a view model that the page
 * creates itself, doing all bindings in code with typed lambdas rather than in markup. The
 * constructor builds the controls, sets the view model as binding context, and then attaches the
 * bindings, so every control reads its state and commands from that one view model.
 */
using CommunityToolkit.Maui.Converters;
using Microsoft.Maui.Controls;
using Wrap.ViewModels;
namespace Wrap.Views;
/// <summary>
/// Page for managing Backup &amp; Restore.
/// </summary>
public partial class SetupBackupPage : BaseContentPage
{
    public SetupBackupPage()
    {
        // Creates the named controls; running ApplyBindings before this would hit null control
        // fields.
        InitializeComponent();
        BindingContext = new SetupBackupPageViewModel();
        ApplyBindings();
    }

    private void ApplyBindings()
    {
        // The command property is cast to ICommand so the binding's value type matches
        // Button.CommandProperty.
        BackupChooseBtn.SetBinding(Button.CommandProperty, static (SetupBackupPageViewModel vm) => (System.Windows.Input.ICommand)vm.ChooseRestoreLocalCommand);
        // Local and Google Drive controls are shown by separate mode flags.
        BackupChooseBtn.SetBinding(VisualElement.IsVisibleProperty, static (SetupBackupPageViewModel vm) => vm.IsModeLocal);
        GoogleDriveStatusLabel.SetBinding(VisualElement.IsVisibleProperty, static (SetupBackupPageViewModel vm) => vm.IsModeGoogleDrive);
        GoogleDriveStatusLabel.SetBinding(Label.TextProperty, static (SetupBackupPageViewModel vm) => vm.GoogleDriveStatusText);
        ProgressBarGoogleDrive.SetBinding(ActivityIndicator.IsRunningProperty, static (SetupBackupPageViewModel vm) => vm.IsBusyGoogleDrive);
        // The inverted converter shows the connect button only while disconnected, so it and the
        // connected panel swap places.
        ConnectGoogleDriveButton.SetBinding(VisualElement.IsVisibleProperty, static (SetupBackupPageViewModel vm) => vm.IsGoogleDriveConnected, converter: new InvertedBoolConverter());
        ConnectGoogleDriveButton.SetBinding(Button.CommandProperty, static (SetupBackupPageViewModel vm) => (System.Windows.Input.ICommand)vm.ConnectGoogleDriveCommand);
        GoogleDriveConnectedPanel.SetBinding(VisualElement.IsVisibleProperty, static (SetupBackupPageViewModel vm) => vm.IsGoogleDriveConnected);
        DisconnectGoogleDriveButton.SetBinding(Button.CommandProperty, static (SetupBackupPageViewModel vm) => (System.Windows.Input.ICommand)vm.DisconnectGoogleDriveCommand);
        DisconnectGoogleDriveButton.SetBinding(VisualElement.IsVisibleProperty, static (SetupBackupPageViewModel vm) => vm.IsGoogleDriveConnected);
        // Visibility and spinning share IsBusyJobs, so the bar appears only while a job runs.
        ProgressBarBackupRestore.SetBinding(VisualElement.IsVisibleProperty, static (SetupBackupPageViewModel vm) => vm.IsBusyJobs);
        ProgressBarBackupRestore.SetBinding(ActivityIndicator.IsRunningProperty, static (SetupBackupPageViewModel vm) => vm.IsBusyJobs);
        RunBackupGoogleDrivebutton.SetBinding(Button.CommandProperty, static (SetupBackupPageViewModel vm) => (System.Windows.Input.ICommand)vm.RunBackupGoogleDriveCommand);
        BackupLastInfoLabel.SetBinding(Label.TextProperty, static (SetupBackupPageViewModel vm) => vm.LastBackupInfo);
        BackupChooseRestoreGoogleDriveBtn.SetBinding(Button.CommandProperty, static (SetupBackupPageViewModel vm) => (System.Windows.Input.ICommand)vm.ChooseRestoreGoogleDriveCommand);
        BackupChooseRestoreGoogleDriveBtn.SetBinding(VisualElement.IsVisibleProperty, static (SetupBackupPageViewModel vm) => vm.IsGoogleDriveConnected);
    }
}
