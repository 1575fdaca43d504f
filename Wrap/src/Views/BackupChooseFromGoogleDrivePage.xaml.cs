/*
 * Picking a backup in the page's list stores that item on the page's own view model, then runs the
 * model's choose command.
 */
using System.Linq;
using Microsoft.Maui.Controls;
using Wrap.ViewModels;

namespace Wrap.Views;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class BackupChooseFromGoogleDrivePage : BaseContentPage
{
    public BackupChooseFromGoogleDrivePage()
    {
        InitializeComponent();
        BindingContext = new BackupChooseFromGoogleDriveViewModel();
    }

    private BackupChooseFromGoogleDriveViewModel Model => (BackupChooseFromGoogleDriveViewModel)BindingContext;

    private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // An empty selection or a non-GoogleDriveBackupDisplayItem leaves the model unchanged.
        var selectedItem = e.CurrentSelection.FirstOrDefault() as GoogleDriveBackupDisplayItem;

        if (selectedItem != null)
        {
            Model.SelectedBackup = selectedItem;
            // Runs after SelectedBackup is set, so the command sees the new choice.
            Model.ChooseBackupCommand?.Execute(null);
        }
    }
}
