/*
 * Builds the wizard's settings form in code: the constructor creates the view model and subscribes
 * to its navigation and refresh events, and each of these can rebuild two stacked sections of
 * inputs. FillPropsDevice clears both sections and adds fixed device settings, some only when the
 * tenant isn't local. Their change callbacks write back into the view model, and the model's own
 * property list is appended after them. AddPropertyView turns each PropSetup into a label and a
 * bound input, placed side by side or stacked, with a separator line.
 */
using Microsoft.Maui.Controls;
using Tools;
using Wrap.Services;
using Wrap.ViewModels;
using System.Windows.Input;

namespace Wrap.Views;

public partial class SarahSetupWizardPage : BaseContentPage
{
	/// <summary>
	/// True only while FillPropsDevice runs, so Model_RefreshUI can ignore refresh requests raised
	/// in the middle of a rebuild.
	/// </summary>
	bool fillProps = false;

	/// <summary>
	/// Yields null if BindingContext holds another type, and every handler here dereferences it
	/// directly.
	/// </summary>
	private SarahSetupWizardPageViewModel Model => BindingContext as SarahSetupWizardPageViewModel;

	public SarahSetupWizardPage()
	{
		InitializeComponent();

		BindingContext = new SarahSetupWizardPageViewModel();
		// Subscribing after BindingContext is set matters because Model reads BindingContext.
		// Nothing in this class unsubscribes, so the view model's events keep references to this
		// page.
		Model.AfterNavigate += Model_AfterNavigate;
		Model.RefreshUI += Model_RefreshUI;
		Model.BeforeRefreshUI += Model_BeforeRefreshUI;
	}

	private void Model_AfterNavigate(object sender, INavigationParameters e)
	{
		// The rebuild happens once per request: clearing the flag makes later navigations leave
		// the form alone until the model sets it again.
		if (Model.FillUIPropsAfterNavigation)
		{
			FillPropsDevice();
			Model.FillUIPropsAfterNavigation = false;
		}
	}

	void HelpCommandDeviceMethod(string keyReff)
	{
		Model.HelpDeviceCommand.Execute(keyReff);
	}

	public void FillPropsDevice()
	{
		fillProps = true;
		// Clearing first makes each call replace the whole form instead of appending duplicate
		// rows.
		BasicSection.Clear();
		PropsSection.Clear();

		Model.DoNotRefreshTable = true;

		// The name entry starts blank on every rebuild, and only its change callback feeds
		// Model.NewDeviceName.
		AddPropertyView(BasicSection, new PropSetup()
		{
			Name = Properties.AppResources.DeviceName,
			Description = Properties.AppResources.DeviceNameDesc,
			Value = "",
			IsEnabled = true,
			IsString = true,
			ValueChanged = (v) =>
			{
				Model.NewDeviceName = v;
			}
		});


		if (!Model.IsLocalTenant)
		{
			AddPropertyView(BasicSection, new PropSetup()
			{
				Name = Properties.AppResources.CountryLegislation,
				Description = Properties.AppResources.CountryLegislation,
				IsEnabled = true,
				IsList = true,
				ListItems = new PropSetup.PickerItems(typeof(Sarah.Core.CountryCode)),
				Value = Model.CountryCode.ToString(),
				ValueChanged = (v) =>
				{
					// Enum.Parse throws on text that isn't a CountryCode member name; the picker's
					// items are built from the same enum type. The code is stored before
					// RefreshTable runs, so the refresh sees the new country.
					Model.CountryCode = (Sarah.Core.CountryCode)Enum.Parse(typeof(Sarah.Core.CountryCode), v);
					Model.RefreshTable();
				}
			});
		}

		AddPropertyView(BasicSection, new PropSetup()
		{
			Name = Properties.AppResources.WizardDeviceCodeNo,
			Description = Properties.AppResources.WizardDeviceCodeNoDesc,
			Value = Model.DeviceCodeNo,
			IsNumeric = true,
			ValueChanged = (v) =>
			{
				Model.DeviceCodeNo = v;
			}
		});

		if (!Model.IsLocalTenant)
		{
			AddPropertyView(BasicSection, new PropSetup()
			{
				Name = Properties.AppResources.AlwaysOpenSale,
				Description = Properties.AppResources.AlwaysOpenSale,
				ValueSwitch = Model.AlwaysOpenSale,
				IsSwitch = true,
				ValueChanged = (v) =>
				{
					Model.AlwaysOpenSale = v.ToBool();
				}
			});
		}
		AddPropertyView(BasicSection, new PropSetup()
		{
			Name = Properties.AppResources.PINLoginAllow,
			Description = Properties.AppResources.PINLoginAllow,
			ValueSwitch = Model.AllowPINLogin,
			IsSwitch = true,
			ValueChanged = (v) =>
			{
				Model.AllowPINLogin = v.ToBool();
			}
		});

		AddPropertyView(BasicSection, new PropSetup()
		{
			Name = Properties.AppResources.AutostartService,
			Description = Properties.AppResources.AutostartService,
			ValueSwitch = Model.IsUseAutostartService,
			IsSwitch = true,
			ValueChanged = (v) =>
			{
				Model.IsUseAutostartService = v.ToBool();
			}
		});

		if (!Model.IsLocalTenant)
		{
			AddPropertyView(BasicSection, new PropSetup()
			{
				Name = Properties.AppResources.WizardUseLanDevices,
				Description = Properties.AppResources.WizardUseLanDevicesDesc,
				ValueSwitch = Model.IsUseLanDevices,
				IsSwitch = true,
				ValueChanged = (v) =>
				{
					Model.IsUseLanDevices = v.ToBool();
				}
			});
		}

		// Model-supplied properties go into the second section, after the fixed rows, in list
		// order.
		foreach (var prop in Model.PropList)
		{
			AddPropertyView(PropsSection, prop);
		}

		// Both flags are lowered only after every row has been added.
		Model.DoNotRefreshTable = false;
		fillProps = false;
	}

	private void Model_BeforeRefreshUI(object sender)
	{
		// The clear is marshalled to the main thread because the event may arrive from another
		// thread and MAUI layouts must change on the UI thread.
		MainThread.BeginInvokeOnMainThread(() =>
		{
			BasicSection.Clear();
			PropsSection.Clear();
		});
	}

	private void Model_RefreshUI(object sender)
	{
		// The flag is checked on the raising thread before marshalling, so a refresh that arrives
		// during a fill is dropped, not deferred.
		if (fillProps)
			return;

		MainThread.BeginInvokeOnMainThread(() =>
		{
			FillPropsDevice();
		});
	}

	void AddPropertyView(VerticalStackLayout container, PropSetup prop)
	{
		// The theme is read when the row is built, so existing rows keep their colors until the
		// form is rebuilt.
		bool isDark = Application.Current.RequestedTheme == AppTheme.Dark;

		var propNameLabel = new Label()
		{
			Text = prop.Name,
			TextColor = isDark
				? Color.FromArgb("#E9F4E3")
				: Color.FromArgb("#25731B"),
			VerticalOptions = LayoutOptions.Center,
		};

		VisualElement propValueView = null;

		if (prop.IsString || prop.IsNumeric)
		{
			// The placeholder keeps at most 40 characters: a 55-character description shows
			// characters 0 to 39. A null description stays null because the lifted comparison is
			// false.
			var entry = new Entry()
			{
				Placeholder = (prop.Description?.Length > 40) ? prop.Description.Substring(0, 40) : prop.Description,
				IsEnabled = prop.IsEnabled,
				HorizontalOptions = LayoutOptions.Fill,
				IsSpellCheckEnabled = false,
				IsTextPredictionEnabled = false,
				VerticalTextAlignment = TextAlignment.Center,
			};
			if (prop.IsNumeric)
			{
				entry.Keyboard = Keyboard.Numeric;
			}
			// Binding to the PropSetup itself keeps the entry text and prop.Value in sync both
			// ways.
			entry.BindingContext = prop;
			entry.SetBinding(Entry.TextProperty, "Value", BindingMode.TwoWay);
			propValueView = entry;
		}
		else if (prop.IsText)
		{
			var editor = new Editor()
			{
				Placeholder = ((prop.Description?.Length > 150) ? prop.Description.Substring(0, 150) : prop.Description),
				IsEnabled = prop.IsEnabled,
				MinimumHeightRequest = 70,
				AutoSize = EditorAutoSizeOption.TextChanges,
				HorizontalOptions = LayoutOptions.Fill,
				IsSpellCheckEnabled = false
			};

			editor.BindingContext = prop;
			editor.SetBinding(Editor.TextProperty, "Value", BindingMode.TwoWay);
			propValueView = editor;
		}
		else if (prop.IsList)
		{
			var picker = new Picker()
			{
				Title = prop.Name,
				IsEnabled = prop.IsEnabled,
				HorizontalOptions = LayoutOptions.Fill,
			};

			// The picker binds ListItems and ListItemsSelected rather than Value.
			picker.BindingContext = prop;
			picker.SetBinding(Picker.ItemsSourceProperty, "ListItems", BindingMode.Default);
			picker.SetBinding(Picker.SelectedItemProperty, "ListItemsSelected", BindingMode.TwoWay);
			propValueView = picker;
		}
		else if (prop.IsSwitch)
		{
			var swh = new Switch()
			{
				IsEnabled = prop.IsEnabled,
				HorizontalOptions = LayoutOptions.Start,
				VerticalOptions = LayoutOptions.Center,
			};

			swh.BindingContext = prop;
			swh.SetBinding(Switch.IsToggledProperty, "ValueSwitch", BindingMode.TwoWay);
			propValueView = swh;
		}

		// Kompaktrejšia položka: label + input tesne pod sebou
		var propItem = new VerticalStackLayout()
		{
			Spacing = 2,
			Padding = new Thickness(0, 4, 0, 4),
		};

		// An explicit Orientation wins. Otherwise switches, numeric fields and names of 20
		// characters or fewer go horizontal. A 25-character text name, or a null name on a
		// non-switch, non-numeric field, stacks vertically.
		var orientation = prop.Orientation ?? ((prop.IsSwitch || prop.IsNumeric || prop.Name?.Length <= 20) ? PropSetup.OrientationType.Horizontal : PropSetup.OrientationType.Vertical);
		var horizontal = (orientation == PropSetup.OrientationType.Horizontal);


		if (horizontal && propValueView != null)
		{
			var grid = new Grid()
			{
				ColumnSpacing = 8,
				HorizontalOptions = LayoutOptions.Fill,
			};
			// For a switch, the label fills and the switch sits at the right at its natural width.
			// For other inputs, the label takes its natural width and the input fills the rest.
			if (prop.IsSwitch)
			{
				grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
				grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
				Grid.SetColumn(propNameLabel, 0);
				Grid.SetColumn(propValueView, 1);
			}
			else
			{
				grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
				grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
				Grid.SetColumn(propNameLabel, 0);
				Grid.SetColumn(propValueView, 1);
			}

			grid.Add(propNameLabel);
			grid.Add(propValueView);
			propItem.Add(grid);
		}
		else
		{
			propItem.Add(propNameLabel);
			// propValueView stays null when no type flag is set, and the row then shows only the
			// label.
			if (propValueView != null)
				propItem.Add(propValueView);
		}

		// Tenká čiara pod každou položkou
		var lineBox = new BoxView()
		{
			HeightRequest = 1,
			Color = isDark
				? Color.FromArgb("#333333")
				: Color.FromArgb("#E0E0E0"),
			HorizontalOptions = LayoutOptions.Fill,
			Margin = new Thickness(0, 2, 0, 0),
		};
		propItem.Add(lineBox);

		container.Add(propItem);
	}

	/// <summary>
	/// Adds a toolbar item whose Command is bound by property name on the binding context, with an
	/// optional fixed string parameter; items go to the Secondary area by default.
	/// </summary>
	void AddToolbaItem(string text, int priority, string cmd, string cmdParam, ToolbarItemOrder order = ToolbarItemOrder.Secondary)
	{
		var btn = new ToolbarItem()
		{
			Text = text,
			Priority = priority,
			Order = order,
		};

		btn.BindingContext = (SarahSetupDevicePageViewModel)BindingContext;
		btn.SetBinding(MenuItem.CommandProperty, new Binding(cmd));
		if (cmdParam != null)
		{
			btn.CommandParameter = cmdParam;
		}

		ToolbarItems.Add(btn);
	}
}
