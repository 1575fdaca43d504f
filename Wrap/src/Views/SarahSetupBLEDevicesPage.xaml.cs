/*
 * Builds a page whose binding context is a new SarahSetupBLEDevicesViewModel, and forwards each
 * list selection change to that view model's ChooseDeviceCommand.
 */
using CommunityToolkit.Maui.Markup;
using Microsoft.Extensions.DependencyInjection;
using SQLite;
using Wrap.Helpers;
using Wrap.ViewModels;
using Wrap.Views;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Wrap.Components;
using CommunityToolkit.Maui.Alerts;
using System.IO.Compression;

namespace Wrap.Views;

public partial class SarahSetupBLEDevicesPage : BaseContentPage
{
    public SarahSetupBLEDevicesPage()
	{
        InitializeComponent();

        BindingContext = new SarahSetupBLEDevicesViewModel();
    }

    /// <summary>
    /// Yields null rather than throwing if BindingContext is later replaced by another type.
    /// </summary>
    SarahSetupBLEDevicesViewModel Model => BindingContext as SarahSetupBLEDevicesViewModel;

    private void ListView_ItemSelected(object sender, SelectedItemChangedEventArgs e)
    {
        // The command gets null as its parameter instead of e's selected item, and nothing runs
        // when the command itself is null.
        Model.ChooseDeviceCommand?.Execute(null);
    }
}
