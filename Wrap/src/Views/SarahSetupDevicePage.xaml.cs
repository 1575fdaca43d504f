/*
 * Builds a MAUI page for editing one device's settings from SarahSetupDevicePageViewModel. The
 * constructor creates the view model and subscribes to its navigation and refresh events; those
 * handlers rebuild the toolbar and the property rows. FillPropsDevice clears three stack layouts,
 * adds a fixed active switch and device-code field, then adds one row for each entry of the view
 * model's PropList. AddPropertyView turns a PropSetup into a name label, an optional description
 * and an input control bound to that PropSetup's own properties. The fillProps flag keeps a
 * refresh raised during a rebuild from queuing a second one.
 */
using System;
using System.Linq;
using Microsoft.Maui.Controls;
using Wrap.Helpers;
using Wrap.ViewModels;
using Wrap.Properties;
using static Wrap.ViewModels.SarahSetupDevicePageViewModel;
using Sarah;
using DeviceType = Sarah.DeviceType;
using CommunityToolkit.Mvvm.Messaging;
using System.Windows.Input;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Tools;

namespace Wrap.Views;

public partial class SarahSetupDevicePage : BaseContentPage
{
    /// <summary>
    /// True only while FillPropsDevice is running; Model_RefreshUI reads it to skip refresh
    /// requests that arrive mid-build.
    /// </summary>
    bool fillProps;

    /// <summary>
    /// The as-cast yields null whenever BindingContext is not this view model type.
    /// </summary>
    private SarahSetupDevicePageViewModel Model { get => BindingContext as SarahSetupDevicePageViewModel; }

    public SarahSetupDevicePage()
    {
        InitializeComponent();
        BindingContext = new SarahSetupDevicePageViewModel();
        // BindingContext must be assigned first, because Model reads it.
        Model.AfterNavigate += Model_AfterNavigate;
        Model.RefreshUI += Model_RefreshUI;
        Model.BeforeRefreshUI += Model_BeforeRefreshUI;
    }

    void Model_AfterNavigate(object sender, Services.INavigationParameters e)
    {
        // Rows are rebuilt only when the view model asks for it, and the flag is reset so later
        // navigations keep the existing rows; the toolbar is rebuilt on every navigation.
        if (Model.FillUIPropsAfterNavigation)
        {
            this.FillPropsDevice();
            Model.FillUIPropsAfterNavigation = false;
        }
        this.FillToolbarItems();
    }

    void FillToolbarItems()
    {
        if (!(this.BindingContext is SarahSetupDevicePageViewModel m))
            return;

        // Cleared first because this runs after every navigation and would otherwise stack
        // duplicate items.
        this.ToolbarItems.Clear();

        this.ToolbarItems.Add(new ToolbarItem { Text = AppResources.Done, Order = ToolbarItemOrder.Primary, Priority = 1, Command = m.NavDoneCommand });

        var t = m.AvailableToolbarItems;

        // AvailableToolbarItems is a flags value, and each set flag adds one secondary item.
        // Priorities order the menu: Done 1, connection choosers 10 to 14, imports 20 and 21,
        // Delete 90, manual 999.
        if (t.HasFlag(ToolbarItemsMenu.Usb))
            this.ToolbarItems.Add(new ToolbarItem { Text = AppResources.ChooseUSB, Order = ToolbarItemOrder.Secondary, Priority = 10, Command = m.ChooseUSBDeviceCommand });
        if (t.HasFlag(ToolbarItemsMenu.Serial))
            this.ToolbarItems.Add(new ToolbarItem { Text = AppResources.ChooseSerialPort, Order = ToolbarItemOrder.Secondary, Priority = 11, Command = m.ChooseSerialPortCommand });
        if (t.HasFlag(ToolbarItemsMenu.Bt))
            this.ToolbarItems.Add(new ToolbarItem { Text = AppResources.ChooseBT, Order = ToolbarItemOrder.Secondary, Priority = 12, Command = m.ChooseBTDeviceCommand });
        if (t.HasFlag(ToolbarItemsMenu.Ble))
            this.ToolbarItems.Add(new ToolbarItem { Text = AppResources.ChooseBLE, Order = ToolbarItemOrder.Secondary, Priority = 14, Command = m.ChooseBLEDeviceCommand });
        if (t.HasFlag(ToolbarItemsMenu.ImportAuthEKasa))
            this.ToolbarItems.Add(new ToolbarItem { Text = AppResources.ChooseAuthEkasa, Order = ToolbarItemOrder.Secondary, Priority = 20, Command = m.ImportIdentityEkasaCommand });
        if (t.HasFlag(ToolbarItemsMenu.ImportCertEKasa))
            this.ToolbarItems.Add(new ToolbarItem { Text = AppResources.ChooseCertEkasa, Order = ToolbarItemOrder.Secondary, Priority = 21, Command = m.ImportCertificateEkasaCommand });

        this.ToolbarItems.Add(new ToolbarItem { Text = AppResources.Delete, Order = ToolbarItemOrder.Secondary, Priority = 90, Command = m.DeleteDeviceCommand });
        // The help parameter is the HelpKeys.ForSlug result, a dot, then the device type's string
        // form, so each device type can open its own help entry.
        this.ToolbarItems.Add(new ToolbarItem { Text = AppResources.TblManual, Order = ToolbarItemOrder.Secondary, Priority = 999, Command = m.HelpCommand, CommandParameter = $"{HelpKeys.ForSlug("sarah-device")}.{m.DeviceType}" });
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
    }

    public void FillPropsDevice()
    {
        // Set before the containers are touched so any RefreshUI raised while rows are created is
        // ignored.
        this.fillProps = true;

        this.BasicPropsContainer.Clear();
        this.PropsContainer0.Clear();
        this.PropsContainer1.Clear();

        this.AddPropertyView(this.BasicPropsContainer, new PropSetup
        {
            Name = AppResources.DeviceActiveTitle,
            Description = AppResources.DeviceActiveTitleDesc,
            IsSwitch = true,
            ValueSwitch = Model.DeviceActive,
            ValueChanged = v => Model.DeviceActive = v.ToBool(false),
        });

        // A POSINServer device that is not dynamic gets a different device-code description.
        var isPOSInserver = Model.DeviceType == DeviceType.POSINServer && !Model.DeviceDynamic;
        var propDeviceCodes = new PropSetup
        {
            Name = AppResources.DeviceCodeTitle,
            Description = isPOSInserver ? AppResources.DeviceCodePOSServerClientDesc : AppResources.DeviceCodePlaceHolder,
            Value = Model.DeviceCodes,
            IsString = true,
            ValueChanged = v => Model.DeviceCodes = v,
        };
        this.AddPropertyView(this.BasicPropsContainer, propDeviceCodes);

        var lstProps = Model.PropList;

        // DoNotRefreshTable is held true only while the PropList rows are added and reset right
        // after the loop.
        Model.DoNotRefreshTable = true;
        foreach (var p in lstProps)
        {
            // Entries with a blank name produce no row.
            if (string.IsNullOrWhiteSpace(p.Name))
                continue;

            // On phones every row goes into PropsContainer0 regardless of section; on other idioms
            // a row with SectionIndex 2, for example, goes to PropsContainer1 and a row with
            // SectionIndex 0 to PropsContainer0.
            if (DeviceInfo.Idiom.Equals(DeviceIdiom.Phone))
            {
                this.AddPropertyView(this.PropsContainer0, p);
                continue;
            }

            if (p.SectionIndex != 0)
            {
                this.AddPropertyView(this.PropsContainer1, p);
                continue;
            }

            this.AddPropertyView(this.PropsContainer0, p);
        }

        Model.DoNotRefreshTable = false;

        this.fillProps = false;
    }

    private void Model_BeforeRefreshUI(object sender)
    {
        // The clear is posted to the main thread because the event may be raised from another
        // thread and layouts must be changed on the UI thread.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            this.BasicPropsContainer.Clear();
            this.PropsContainer0.Clear();
            this.PropsContainer1.Clear();
        });
    }

    private void Model_RefreshUI(object sender)
    {
        // Checked on the raising thread before posting, so a refresh raised inside FillPropsDevice
        // is dropped, not deferred.
        if (this.fillProps)
            return;

        MainThread.BeginInvokeOnMainThread(() =>
        {
            this.FillPropsDevice();
        });
    }

    void AddPropertyView(VerticalStackLayout container, PropSetup prop)
    {
        var IsDarkTheme = Application.Current.RequestedTheme == AppTheme.Dark;
        // An explicit Orientation wins. Otherwise switches, numeric fields and names of at most 20
        // characters are horizontal. A 25-character string name is vertical, and a null name
        // compares false, so it is vertical unless it is a switch or numeric.
        var isHorizontal = (prop.Orientation ?? ((prop.IsSwitch || prop.IsNumeric || prop.Name?.Length <= 20) ? PropSetup.OrientationType.Horizontal : PropSetup.OrientationType.Vertical)) == PropSetup.OrientationType.Horizontal;
        var nameLabel = new Label
        {
            Text = prop.Name,
            TextColor = IsDarkTheme ? Color.FromArgb("#E9F4E3") : Color.FromArgb("#25731B"),
            VerticalOptions = LayoutOptions.Center,
        };
        var descriptionLabel = new Label
        {
            Text = prop.Description ?? string.Empty,
            IsVisible = false,
            TextColor = IsDarkTheme ? Color.FromArgb("#919191") : Color.FromArgb("#404040"),
            LineBreakMode = LineBreakMode.WordWrap,
            Margin = new Thickness(0, 1, 0, 2)
        };
        var tapGesture = new TapGestureRecognizer();
        // The description starts hidden, and tapping the name toggles it only when there is text;
        // blank descriptions are never added to the row.
        tapGesture.Tapped += (_, __) =>
        {
            if (!string.IsNullOrWhiteSpace(prop.Description))
                descriptionLabel.IsVisible = !descriptionLabel.IsVisible;
        };
        nameLabel.GestureRecognizers.Add(tapGesture);

        View inputView = null;
        // At most one control is chosen, tested in order: string or numeric, text, list, switch.
        // With none of these set, inputView stays null and the row shows only the label.
        if (prop.IsString || prop.IsNumeric)
        {
            var entry = new Entry
            {
                Placeholder = prop.Description == null ? string.Empty : prop.Description[..Math.Min(prop.Description.Length, 40)],
                IsEnabled = prop.IsEnabled,
                HorizontalOptions = LayoutOptions.Fill,
                IsSpellCheckEnabled = false,
                IsTextPredictionEnabled = false,
                VerticalTextAlignment = TextAlignment.Center
            };

            if (prop.IsNumeric)
                entry.Keyboard = Microsoft.Maui.Keyboard.Numeric;

            // With the PropSetup as BindingContext, the "Value" path resolves on it, and the
            // two-way binding writes edits straight back to it.
            entry.BindingContext = prop;
            entry.SetBinding(Entry.TextProperty, "Value", BindingMode.TwoWay);
            inputView = entry;
        }
        else if (prop.IsText)
        {
            var editor = new Editor
            {
                Placeholder = prop.Description == null ? string.Empty : prop.Description[..Math.Min(prop.Description.Length, 150)],
                IsEnabled = prop.IsEnabled,
                MinimumHeightRequest = 70,
                AutoSize = EditorAutoSizeOption.TextChanges,
                HorizontalOptions = LayoutOptions.Fill,
                IsSpellCheckEnabled = false,
            };

            editor.BindingContext = prop;
            editor.SetBinding(Editor.TextProperty, "Value", BindingMode.TwoWay);
            inputView = editor;
        }
        else if (prop.IsList)
        {
            var picker = new Picker
            {
                Title = prop.Name,
                IsEnabled = prop.IsEnabled,
                HorizontalOptions = LayoutOptions.Fill,
            };
            picker.BindingContext = prop;
            // ItemsSource uses the default one-way mode; only the selection is written back.
            picker.SetBinding(Picker.ItemsSourceProperty, "ListItems");
            picker.SetBinding(Picker.SelectedItemProperty, "ListItemsSelected", BindingMode.TwoWay);
            inputView = picker;
        }
        else if (prop.IsSwitch)
        {
            var swc = new Switch
            {
                IsEnabled = prop.IsEnabled,
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Center,
            };

            swc.BindingContext = prop;
            swc.SetBinding(Switch.IsToggledProperty, "ValueSwitch", BindingMode.TwoWay);
            inputView = swc;
        }

        var lab = new VerticalStackLayout
        {
            Spacing = 2,
            Padding = new Thickness(0, 4, 0, 4),
        };

        // In the horizontal layout the label takes its natural width and the input fills the
        // remaining star column; without an input the row falls back to the stacked layout.
        if (isHorizontal && inputView != null)
        {
            var grid = new Grid { ColumnSpacing = 8, HorizontalOptions = LayoutOptions.Fill };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

            Microsoft.Maui.Controls.Grid.SetColumn(nameLabel, 0);
            Microsoft.Maui.Controls.Grid.SetColumn(inputView, 1);

            grid.Add(nameLabel);
            grid.Add(inputView);

            lab.Add(grid);
        }
        else
        {
            lab.Add(nameLabel);
            if (inputView != null)
                lab.Add(inputView);
        }

        if (!string.IsNullOrWhiteSpace(prop.Description))
            lab.Add(descriptionLabel);

        // A one-pixel theme-coloured divider closes each row.
        lab.Add(new BoxView { HeightRequest = 1, Color = IsDarkTheme ? Color.FromArgb("#333333") : Color.FromArgb("#E0E0E0"), HorizontalOptions = LayoutOptions.Fill, Margin = new Thickness(0, 2, 0, 0) });

        container.Add(lab);
    }
}
