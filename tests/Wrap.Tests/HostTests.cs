/*
 * Tests page navigation and page messages inside the running program that WindowsHost started,
 * doing all UI work on its main thread through ProgramStart.OnMain. The lazy Added task adds a
 * Shell item and two routes once per process, and the OnMain helper awaits it before any test's
 * action. NavVm records each navigation hook with its parameters, so a test can read which pages
 * left or were shown and what they got. PageC registers its label under the name EntEmailMsg,
 * where the message test expects a message keyed EntEmail to land.
 */
using System.Diagnostics;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Hosting;
using Wrap.Services;

namespace Wrap.Tests;

/// <summary>
/// Page navigation and page messages on the Windows host stand-in: a small Shell app (routes
/// hostA, hostB, hostC) in the program started through WindowsHost, driven on its main thread.
/// </summary>
[Collection("Program")]
public class HostTests
{
    // The test pages join the running program's Shell (one host start a process): hostA as a Shell item, hostB and hostC as routes.
    private static readonly Lazy<Task> Added = new(() => ProgramStart.OnMain(() =>
    {
        // Routes are global to the process, so they are added only once, through the Lazy.
        Routing.RegisterRoute("hostB", typeof(PageB));
        Routing.RegisterRoute("hostC", typeof(PageC));
        // As a Shell item, hostA can be reached by the absolute route "//hostA".
        Shell.Current.Items.Add(new ShellContent { Route = "hostA", ContentTemplate = new DataTemplate(typeof(PageA)) });
        return Task.FromResult(true);
    }));

    private sealed class NavVm : INavigationHandler
    {
        /// <summary>
        /// Kept in call order, so tests can split the calls before and after a navigation.
        /// </summary>
        public List<(string Hook, INavigationParameters Parameters)> Calls { get; } = new();
        /// <summary>
        /// Always true, so no navigation is blocked.
        /// </summary>
        public bool CanNavigate(INavigationParameters parameters) => true;
        public void OnNavigatingTo(INavigationParameters parameters) { }
        public void OnNavigatedTo(INavigationParameters parameters) => Calls.Add(("to", parameters));
        public void OnNavigatedFrom(INavigationParameters parameters) => Calls.Add(("from", parameters));
        public void Destroy() { }
    }

    private sealed class MessageVm : BaseViewModel
    {
        public override void OnNavigatedTo(INavigationParameters parameters) { }
    }

    private class PageA : BaseContentPage { public PageA() => BindingContext = new NavVm(); }
    private class PageB : BaseContentPage { public PageB() => BindingContext = new NavVm(); }

    private class PageC : BaseContentPage
    {
        /// <summary>
        /// Public so the test can read its text and visibility after the message.
        /// </summary>
        public readonly Label EntEmailMsg = new() { IsVisible = false };

        public PageC()
        {
            var names = new NameScope();
            // The label is registered in the page's own name scope, where it can be looked up by
            // name.
            NameScope.SetNameScope(this, names);
            ((INameScope)names).RegisterName(nameof(EntEmailMsg), EntEmailMsg);
            Content = EntEmailMsg;
            BindingContext = new MessageVm();
        }
    }

    private static async Task<T> OnMain<T>(Func<Task<T>> action)
    {
        // Makes sure the routes exist before any test action runs.
        await Added.Value;
        return await ProgramStart.OnMain(action);
    }

    [Fact]
    public async Task NavigationService_gives_the_parameters_to_the_view_models_of_both_pages()
    {
        var (left, shown, back) = await OnMain(async () =>
        {
            var nav = new NavigationService();
            await nav.NavigateToAsync("//hostA");
            var vmA = (NavVm)Shell.Current.CurrentPage.BindingContext;
            // Drops the calls made while reaching hostA, so only those caused by the next steps
            // remain.
            vmA.Calls.Clear();
            // count is passed as the string "5"; GetValue<int> later reads it as 5.
            await nav.NavigateToAsync("hostB", new NavigationParameters { { "command", NavigationCommand.New }, { "count", "5" } });
            var vmB = (NavVm)Shell.Current.CurrentPage.BindingContext;
            // Copied before going back, so the calls of the return can be told apart by skipping
            // this many.
            var left = vmA.Calls.ToList();
            await nav.GoBackAsync();
            return (left, vmB.Calls.ToList(), vmA.Calls.Skip(left.Count).ToList());
        });

        var from = Assert.Single(left);
        Assert.Equal("from", from.Hook);
        Assert.Equal(NavigationCommand.New, from.Parameters.GetNavigationCommand());
        Assert.Equal(new[] { "to", "from" }, shown.Select(c => c.Hook));
        Assert.Equal(NavigationCommand.New, shown[0].Parameters.GetNavigationCommand());
        Assert.Equal(5, shown[0].Parameters.GetValue<int>("count"));
        // Back without parameters: empty ones, never null.
        var to = Assert.Single(back);
        Assert.Equal("to", to.Hook);
        Assert.NotNull(to.Parameters);
        Assert.Empty(to.Parameters);
        Assert.Equal(NavigationCommand.None, to.Parameters.GetNavigationCommand());
    }

    [Fact]
    public async Task DisplayMessage_goes_to_the_label_of_its_key_or_to_an_alert_the_host_answers()
    {
        var page = await OnMain(async () =>
        {
            await new NavigationService().NavigateToAsync("hostC");
            var page = (PageC)Shell.Current.CurrentPage;
            var vm = (MessageVm)page.BindingContext;
            vm.OnDisplayMessage("EntEmail", "Zadajte platny e-mail");
            vm.OnDisplayMessage("Sprava bez kluca", TraceEventType.Information);
            return page;
        });

        // The alert answers on its own schedule, so its line is polled for up to five seconds,
        // every 20 ms.
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (DateTime.UtcNow < deadline && !WindowsHost.HostUi.Shown.Any(l => l.Contains("Sprava bez kluca")))
            await Task.Delay(20);

        // The label is read on the main thread as well.
        var (text, visible) = await OnMain(() => Task.FromResult((page.EntEmailMsg.Text, page.EntEmailMsg.IsVisible)));
        Assert.Equal("Zadajte platny e-mail", text);
        Assert.True(visible);
        Assert.Contains(WindowsHost.HostUi.Shown, l => l.StartsWith("alert \"Info\": Sprava bez kluca"));
    }
}
