/*
 * Builds the editable settings rows for a PayOnepos terminal configuration on the device setup
 * page. Each row takes its label and help text from the DisplayName and Description attributes of
 * one config property and shows that property's current value. Its ValueChanged callback writes
 * the edited value straight back to the object held in Device.ConfigDeviceInternal, so edits
 * change that object in place rather than a copy. Rows are appended to PropList in a fixed order:
 * general payment and receipt options first, then from StoreName onward rows tagged SectionIndex
 * 1. Only the language, merchant-printing and customer-printing rows call RefreshTable after a
 * change.
 */
using System;
using System.ComponentModel;
using Tools;
using Tools.ConvertObjects;
using SarahDevices = Galviren.Devices;

namespace Wrap.ViewModels
{
public partial class SarahSetupDevicePageViewModel : BaseViewModel
{
/// <summary>
/// Precondition: Device.ConfigDeviceInternal must be a ConfigPayOnepos, because the `as` cast
/// yields null otherwise and reading device.CurrencyCode below would throw a
/// NullReferenceException.
/// </summary>
private void FillPayOneposConfig()
{
	// Every callback below captures this same instance, so it must remain the live config object
	// for as long as the rows are on screen.
	var device = Device.ConfigDeviceInternal as SarahDevices.PayOnepos.ConfigPayOnepos;

	PropList.Add(new PropSetup
	{
		Name = device.GetPropertyAttributeValue((x) => x.CurrencyCode, (DisplayNameAttribute a) => a.DisplayName),
		Description = device.GetPropertyAttributeValue((x) => x.CurrencyCode, (DescriptionAttribute a) => a.Description),
		Value = device.CurrencyCode,
		IsString = true,
		ValueChanged = (v) => { device.CurrencyCode = v; }
	});

	// Switch rows set ValueSwitch instead of Value, and their callback receives text that is
	// turned back into a bool with ToBool, passing false.
	PropList.Add(new PropSetup
	{
		Name = device.GetPropertyAttributeValue((x) => x.AskForTip, (DisplayNameAttribute a) => a.DisplayName),
		Description = device.GetPropertyAttributeValue((x) => x.AskForTip, (DescriptionAttribute a) => a.Description),
		IsSwitch = true,
		ValueSwitch = device.AskForTip,
		ValueChanged = (v) => { device.AskForTip = v.ToBool(false); }
	});

	// The row starts at the enum member's name, and Enum.Parse maps the picked name back to the
	// member. Parse is case-sensitive here and throws ArgumentException for a name that is not a
	// Language member, so the picker items must keep the exact enum names.
	PropList.Add(new PropSetup
	{
		Name = device.GetPropertyAttributeValue((x) => x.UILanguage, (DisplayNameAttribute a) => a.DisplayName),
		Description = device.GetPropertyAttributeValue((x) => x.UILanguage, (DescriptionAttribute a) => a.Description),
		IsList = true,
		ListItems = new PropSetup.PickerItems(typeof(SarahDevices.PayOnepos.Models.Language)),
		Value = device.UILanguage.ToString(),
		ValueChanged = (v) => { device.UILanguage = (SarahDevices.PayOnepos.Models.Language)Enum.Parse(typeof(SarahDevices.PayOnepos.Models.Language), v); RefreshTable(); }
	});


	// Numeric rows hold the number as text; when ToInt yields null the property is stored as 0
	// rather than left unchanged.
	PropList.Add(new PropSetup
	{
		Name = device.GetPropertyAttributeValue((x) => x.CheckLine, (DisplayNameAttribute a) => a.DisplayName),
		Description = device.GetPropertyAttributeValue((x) => x.CheckLine, (DescriptionAttribute a) => a.Description),
		Value = device.CheckLine.ToString(),
		IsNumeric = true,
		ValueChanged = (v) => { device.CheckLine = v.ToInt() ?? 0; }
	});


	// Changing this switch refreshes the table, unlike the plain switches such as
	// PrintCustomerSimple below.
	PropList.Add(new PropSetup
	{
		Name = device.GetPropertyAttributeValue((x) => x.PrintMerchant, (DisplayNameAttribute a) => a.DisplayName),
		Description = device.GetPropertyAttributeValue((x) => x.PrintMerchant, (DescriptionAttribute a) => a.Description),
		IsSwitch = true,
		ValueSwitch = device.PrintMerchant,
		ValueChanged = (v) => { device.PrintMerchant = v.ToBool(false); RefreshTable(); }
	});

	PropList.Add(new PropSetup
	{
		Name = device.GetPropertyAttributeValue((x) => x.PrintMerchantCodes, (DisplayNameAttribute a) => a.DisplayName),
		Description = device.GetPropertyAttributeValue((x) => x.PrintMerchantCodes, (DescriptionAttribute a) => a.Description),
		Value = device.PrintMerchantCodes,
		IsString = true,
		ValueChanged = (v) => { device.PrintMerchantCodes = v; }
	});

	PropList.Add(new PropSetup
	{
		Name = device.GetPropertyAttributeValue((x) => x.PrintCustomerSimple, (DisplayNameAttribute a) => a.DisplayName),
		Description = device.GetPropertyAttributeValue((x) => x.PrintCustomerSimple, (DescriptionAttribute a) => a.Description),
		IsSwitch = true,
		ValueSwitch = device.PrintCustomerSimple,
		ValueChanged = (v) => { device.PrintCustomerSimple = v.ToBool(false); }
	});

	// Same name-to-enum round trip as UILanguage, but over PtcPrintCustomer and laid out
	// vertically; a change also refreshes the table.
	PropList.Add(new PropSetup
	{
		Name = device.GetPropertyAttributeValue((x) => x.PrintCustomer, (DisplayNameAttribute a) => a.DisplayName),
		Description = device.GetPropertyAttributeValue((x) => x.PrintCustomer, (DescriptionAttribute a) => a.Description),
		IsList = true,
		ListItems = new PropSetup.PickerItems(typeof(SarahDevices.PayOnepos.PtcPrintCustomer)),
		Value = device.PrintCustomer.ToString(),
		ValueChanged = (v) => { device.PrintCustomer = (SarahDevices.PayOnepos.PtcPrintCustomer)Enum.Parse(typeof(SarahDevices.PayOnepos.PtcPrintCustomer), v); RefreshTable(); },
		Orientation = PropSetup.OrientationType.Vertical
	});

	PropList.Add(new PropSetup
	{
		Name = device.GetPropertyAttributeValue((x) => x.PrintCustomerCodes, (DisplayNameAttribute a) => a.DisplayName),
		Description = device.GetPropertyAttributeValue((x) => x.PrintCustomerCodes, (DescriptionAttribute a) => a.Description),
		Value = device.PrintCustomerCodes,
		IsString = true,
		ValueChanged = (v) => { device.PrintCustomerCodes = v; }
	});

	// An empty or unconvertible entry gives a line length of 0 through the null fallback.
	PropList.Add(new PropSetup
	{
		Name = device.GetPropertyAttributeValue((x) => x.NormalLineLength, (DisplayNameAttribute a) => a.DisplayName),
		Description = device.GetPropertyAttributeValue((x) => x.NormalLineLength, (DescriptionAttribute a) => a.Description),
		Value = device.NormalLineLength.ToString(),
		IsNumeric = true,
		ValueChanged = (v) => { device.NormalLineLength = v.ToInt() ?? 0; }
	});

	// From here on every row sets SectionIndex to 1; the rows above leave it at its default, which
	// splits the page into two groups.
	PropList.Add(new PropSetup
	{
		Name = device.GetPropertyAttributeValue((x) => x.StoreName, (DisplayNameAttribute a) => a.DisplayName),
		Description = device.GetPropertyAttributeValue((x) => x.StoreName, (DescriptionAttribute a) => a.Description),
		Value = device.StoreName,
		IsString = true,
		ValueChanged = (v) => { device.StoreName = v; },
		SectionIndex = 1
	});

	PropList.Add(new PropSetup
	{
		Name = device.GetPropertyAttributeValue((x) => x.StoreAddress, (DisplayNameAttribute a) => a.DisplayName),
		Description = device.GetPropertyAttributeValue((x) => x.StoreAddress, (DescriptionAttribute a) => a.Description),
		Value = device.StoreAddress,
		IsString = true,
		ValueChanged = (v) => { device.StoreAddress = v; },
		SectionIndex = 1
	});

	PropList.Add(new PropSetup
	{
		Name = device.GetPropertyAttributeValue((x) => x.StoreCity, (DisplayNameAttribute a) => a.DisplayName),
		Description = device.GetPropertyAttributeValue((x) => x.StoreCity, (DescriptionAttribute a) => a.Description),
		Value = device.StoreCity,
		IsString = true,
		ValueChanged = (v) => { device.StoreCity = v; },
		SectionIndex = 1
	});

	PropList.Add(new PropSetup
	{
		Name = device.GetPropertyAttributeValue((x) => x.ReadConfig, (DisplayNameAttribute a) => a.DisplayName),
		Description = device.GetPropertyAttributeValue((x) => x.ReadConfig, (DescriptionAttribute a) => a.Description),
		IsSwitch = true,
		ValueSwitch = device.ReadConfig,
		ValueChanged = (v) => { device.ReadConfig = v.ToBool(false); },
		SectionIndex = 1
	});

	// IsEnabled false shows this value without letting the user edit it, though a setter callback
	// is still attached. MerchantID and SerialNo below follow the same pattern.
	PropList.Add(new PropSetup
	{
		Name = device.GetPropertyAttributeValue((x) => x.TerminalID, (DisplayNameAttribute a) => a.DisplayName),
		Description = device.GetPropertyAttributeValue((x) => x.TerminalID, (DescriptionAttribute a) => a.Description),
		Value = device.TerminalID,
		IsString = true,
		IsEnabled = false,
		ValueChanged = (v) => { device.TerminalID = v; },
		SectionIndex = 1
	});

	PropList.Add(new PropSetup
	{
		Name = device.GetPropertyAttributeValue((x) => x.MerchantID, (DisplayNameAttribute a) => a.DisplayName),
		Description = device.GetPropertyAttributeValue((x) => x.MerchantID, (DescriptionAttribute a) => a.Description),
		Value = device.MerchantID,
		IsString = true,
		IsEnabled = false,
		ValueChanged = (v) => { device.MerchantID = v; },
		SectionIndex = 1
	});

	PropList.Add(new PropSetup
	{
		Name = device.GetPropertyAttributeValue((x) => x.SerialNo, (DisplayNameAttribute a) => a.DisplayName),
		Description = device.GetPropertyAttributeValue((x) => x.SerialNo, (DescriptionAttribute a) => a.Description),
		Value = device.SerialNo,
		IsString = true,
		IsEnabled = false,
		ValueChanged = (v) => { device.SerialNo = v; },
		SectionIndex = 1
	});
}
}
}
