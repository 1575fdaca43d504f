using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using Wrap.Platforms.Windows.Services;
using Wrap.Services;
using Wrap.ViewModels;
using Wrap.Views;

namespace Wrap.Tests;

/// <summary>
/// The program as Program.Main starts it (Wrap.WinUI.App on the host stand-in, temp $WRAP_DATA):
/// the Shell window opens on //SignInPage with the job host running; the admin of a new local store
/// signs in on the sign-in page and reaches //HomePage.
/// </summary>
[Collection("Program")]
public class StartTests
{
    [Fact]
    public async Task ProgramStartsOnSignInAndTheAdminOfANewLocalStoreReachesHome()
    {
        ProgramStart.Wait();
        Assert.IsType<AppShell>(Application.Current!.Windows[0].Page);
        Assert.Contains(WindowsHost.HostUi.Shown, l => l.Contains("navigated to //SignInPage"));
        Assert.True(SpinWait.SpinUntil(() => WrapServiceWindows.IsStarted, 20000));

        // a new local store, made and made active as the set-up wizard does
        var store = WrapDataFixture.Store("Start" + Guid.NewGuid().ToString("N")[..6]);
        var services = ProgramStart.Services;
        using (var scope = services.CreateScope())
        {
            var created = await scope.ServiceProvider.GetRequiredService<LocalTenantInitializer>().CreateLocalTenantAsync(store);
            Assert.True(services.GetRequiredService<ITenantContext>().SetActive(created!.TenantId));
        }

        // the user on the sign-in page: login and password typed, the sign-in button pressed
        var signIn = await ProgramStart.OnMain(async () =>
        {
            var vm = await ScreenState.SignInPageAsync();
            var page = Shell.Current.CurrentPage;
            vm.Login = store.AdminLogin;
            vm.Password = store.AdminPassword;
            await vm.LoginUserCommand.ExecuteAsync(null);
            return page;
        });
        Assert.IsType<SignInPage>(signIn);

        var (location, page) = await ProgramStart.OnMain(() =>
            Task.FromResult((Shell.Current.CurrentState.Location.OriginalString, Shell.Current.CurrentPage)));
        Assert.StartsWith("//HomePage", location);
        Assert.IsType<HomePage>(page);
        Assert.True(services.GetRequiredService<IAuthPerson>().IsPersonLogin);
    }
}
