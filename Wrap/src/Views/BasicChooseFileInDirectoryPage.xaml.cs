/*
 * Builds its own view model as binding context and, when the list gains a selection, runs that
 * model's choose-file command without passing the selected item.
 */
using Wrap.Helpers;
using Wrap.ViewModels;

namespace Wrap.Views;

public partial class BasicChooseFileInDirectoryPage : BaseContentPage
{
    public BasicChooseFileInDirectoryPage()
    {
        InitializeComponent();

        this.BindingContext = new BasicChooseFileInDirectoryViewModel();
    }

    private BasicChooseFileInDirectoryViewModel Model => BindingContext as BasicChooseFileInDirectoryViewModel;

    private void OnFileSelected(object sender, SelectionChangedEventArgs e)
    {
        // A cleared selection also raises this event, so it is ignored.
        if (e.CurrentSelection.Count == 0)
            return;
        Model.ChooseFileCommand?.Execute(null);
    }
}
