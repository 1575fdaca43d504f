/*
 * Builds a compiled-XAML page whose bindings resolve against its own view model.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Wrap.ViewModels;

namespace Wrap.Views;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class BackupRestorePreviewPage : BaseContentPage
{
    public BackupRestorePreviewPage()
    {
        InitializeComponent();
        // Each page instance creates a new view model, so separate pages do not share it.
        BindingContext = new BackupRestorePreviewViewModel();
    }
}
