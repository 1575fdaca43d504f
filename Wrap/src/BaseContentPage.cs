using Wrap.Services;

namespace Wrap;

/// <summary>
/// The base of every page. It calls the navigation hooks of its view model (BindingContext) with
/// the parameters of the navigation (NavigationService), and shows the view model's
/// DisplayMessage: the text goes to the label named by the message key or the key + "Msg" (hidden
/// again after the timeout), the control named by KeyFocus (or the key) gets the focus; a message
/// without a key is shown as an alert.
/// </summary>
public partial class BaseContentPage : ContentPage
{
    private BaseViewModel? _viewModel;

    protected override void OnBindingContextChanged()
    {
        base.OnBindingContextChanged();
        if (_viewModel != null)
            _viewModel.DisplayMessage -= OnDisplayMessage;
        _viewModel = BindingContext as BaseViewModel;
        if (_viewModel != null)
            _viewModel.DisplayMessage += OnDisplayMessage;
    }

    protected override void OnNavigatedTo(NavigatedToEventArgs args)
    {
        base.OnNavigatedTo(args);
        if (BindingContext is INavigationHandler handler)
        {
            var parameters = NavigationService.CurrentParameters;
            handler.OnNavigatingTo(parameters);
            handler.OnNavigatedTo(parameters);
        }
    }

    protected override void OnNavigatedFrom(NavigatedFromEventArgs args)
    {
        base.OnNavigatedFrom(args);
        if (BindingContext is INavigationHandler handler)
        {
            handler.OnNavigatedFrom(NavigationService.CurrentParameters);
            // A page taken off the stack is done with.
            if (Parent == null || args.NavigationType is NavigationType.Pop or NavigationType.PopToRoot)
                handler.Destroy();
        }
    }

    private void OnDisplayMessage(object sender, BaseViewModel.DisplayMessageArgs e)
    {
        Dispatcher.Dispatch(() => ShowMessage(e));
    }

    private void ShowMessage(BaseViewModel.DisplayMessageArgs e)
    {
        if (string.IsNullOrEmpty(e.Key))
        {
            _ = ShowAlertAsync(e);
            return;
        }

        if ((FindByName(e.Key) as Label ?? FindByName(e.Key + "Msg") as Label) is not { } label)
        {
            _ = ShowAlertAsync(e);
            return;
        }

        label.Text = e.Message;
        label.IsVisible = !string.IsNullOrEmpty(e.Message);
        if (e.Timeout is { } timeout && timeout > TimeSpan.Zero)
        {
            var shown = e.Message;
            Dispatcher.DispatchDelayed(timeout, () =>
            {
                if (label.Text == shown)
                    label.IsVisible = false;
            });
        }

        if (e.Focus && FindByName(e.KeyFocus ?? e.Key) is VisualElement focus && focus != label)
            focus.Focus();
    }

    private async Task ShowAlertAsync(BaseViewModel.DisplayMessageArgs e)
    {
        if (string.IsNullOrEmpty(e.Message))
            return;
        if (e.ActionButtonTitle != null && e.ActionButtonAction != null)
        {
            if (await DisplayAlert(e.Title, e.Message, e.ActionButtonTitle, "OK"))
                e.ActionButtonAction();
            return;
        }
        await DisplayAlert(e.Title, e.Message, "OK");
    }
}
