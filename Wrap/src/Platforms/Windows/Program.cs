// Program.Main as the WinUI XAML compiler generates it for Wrap.WinUI.App (there is no WinUI
// App.xaml here for it to be generated from).
namespace Wrap.WinUI;

public static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        Microsoft.UI.Xaml.Application.Start(_ => new App());
    }
}
