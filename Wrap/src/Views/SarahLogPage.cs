namespace Wrap.Views;

using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.DependencyInjection;
using Wrap;
using Wrap.ViewModels;
using Microsoft.Maui.Controls.Xaml;
using Sarah;
using Microsoft.Maui.Controls;
using CommunityToolkit.Mvvm.Input;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class SarahLogPage : BaseContentPage
{
}
