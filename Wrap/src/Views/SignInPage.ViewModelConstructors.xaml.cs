using CommunityToolkit.Maui.Markup;
using Microsoft.Maui.Graphics;
using CommunityToolkit.Maui.Extensions;
using Microsoft.Extensions.DependencyInjection;
using Wrap.Services;
using Wrap.ViewModels;
using BSResources = Wrap.Resources;
using Wrap.Resources;
using CommunityToolkit.Maui.Alerts;

using ToastDuration = CommunityToolkit.Maui.Core.ToastDuration;
using CommunityToolkit.Mvvm.ComponentModel;
using WinUI = Microsoft.UI.Xaml.Controls;
using MauiColors = Microsoft.Maui.Graphics.Colors;

#if WINDOWS || ANDROID || MACCATALYST || IOS

using Wrap.Devices.Barcode.FingerPrint;
using CommunityToolkit.Mvvm.Input;

using UC = Wrap.UserContent.Layouts;
using CommunityToolkit.Maui.Core;
using Wrap.Models.Tenant;
using CommunityToolkit.Maui.Views;

#endif

namespace Wrap.Views;


[Microsoft.Maui.Controls.Xaml.XamlCompilation(Microsoft.Maui.Controls.Xaml.XamlCompilationOptions.Compile)]
public  partial class SignInPage : BaseContentPage
  {
   
#pragma warning disable IDISP007
public SignInPage() : this(new SignInPageViewModel())
    {
        
    }


    public SignInPage(SignInPageViewModel context)
    {
        InitializeComponent();
        BindingContext = context;
        


    }

#pragma warning restore IDISP007
}
