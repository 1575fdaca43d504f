/*
 * Code-behind for a page that builds its own view model and, when a backup is picked from a list,
 * stores it there and runs the model's choose command.
 */
using System.Linq;
using Microsoft.Maui.Controls;
using Wrap.ViewModels;
using Artemis.Shared.Data;

namespace Wrap.Views;

public partial class BackupChooseFromServerPage : BaseContentPage
{
    public BackupChooseFromServerPage()
    {
        InitializeComponent();
        BindingContext = new BackupChooseFromServerViewModel();
    }

    private BackupChooseFromServerViewModel Model => (BackupChooseFromServerViewModel)BindingContext;

    private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (e.CurrentSelection.FirstOrDefault() is BackupMetadataDto backup)
        {
            // Set before the command runs so the command can read the chosen backup.
            Model.SelectedBackup = backup;
            ((System.Windows.Input.ICommand)Model.ChooseBackupCommand)?.Execute(null);
        }
    }
}
