/*
 * Backs the company setup form: the constructor fills the country list and every field from
 * Settings and the active tenant, and Save trims and validates the input, makes sure the licence
 * is accepted, then writes everything back. On success it flushes pending tenant settings writes
 * and navigates back, and any failure is reported through ErrorMessage, which drives HasError.
 * ShowIcDph and the IČ DPH rule in Save both treat every country key except "cz" as Slovak.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using System.Collections.ObjectModel;
using System.Globalization;
using Wrap.Helpers;
using Wrap.Properties;
using Wrap.Services;

namespace Wrap.ViewModels;

public partial class SetupCompanyPageViewModel : BaseViewModel
{
    public const string LicenseUrl = LicenseConsentGuard.LicenseUrl;

    /// <summary>
    /// Help topic key shown for this page.
    /// </summary>
    public override string HelpKeyRef => HelpKeys.ForSlug("setup-company");

    public SetupCompanyPageViewModel()
    {
        Title = AppResources.TitleSetupCompany;
        // Runs in the constructor so the bound collections and fields are filled before the page
        // first reads them.
        LoadFromSettings();
    }

    /// <summary>
    /// Resolved from the service container on each access and may be null, so callers use
    /// null-conditional access.
    /// </summary>
    private ITenantContext TenantContext => AppServices.GetService<ITenantContext>();

    private string _tenantName = string.Empty;
    public string TenantName { get => _tenantName; set => SetProperty(ref _tenantName, value); }

    private string _companyName = string.Empty;
    public string CompanyName { get => _companyName; set => SetProperty(ref _companyName, value); }

    private string _ico = string.Empty;
    public string Ico { get => _ico; set => SetProperty(ref _ico, value); }

    private string _dic = string.Empty;
    public string Dic { get => _dic; set => SetProperty(ref _dic, value); }

    private string _icDph = string.Empty;
    public string IcDph { get => _icDph; set => SetProperty(ref _icDph, value); }

    private bool _isVatPayer;
    public bool IsVatPayer { get => _isVatPayer; set => SetProperty(ref _isVatPayer, value); }

    public ObservableCollection<LocalWizardOption> Countries { get; } = new();

    private LocalWizardOption _selectedCountry;
    public LocalWizardOption SelectedCountry
    {
        get => _selectedCountry;
        set
        {
            // ShowIcDph is computed from the selection, so it is raised even when the value did
            // not change.
            SetProperty(ref _selectedCountry, value);
            OnPropertyChanged(nameof(ShowIcDph));
        }
    }

    /// <summary>
    /// True for Slovakia and also when nothing is selected, because null is not equal to "cz".
    /// </summary>
    public bool ShowIcDph => SelectedCountry?.Key != "cz";

    private bool _licenseAccepted;
    public bool LicenseAccepted { get => _licenseAccepted; set => SetProperty(ref _licenseAccepted, value); }

    private string _licenseAcceptedInfo = string.Empty;
    public string LicenseAcceptedInfo
    {
        get => _licenseAcceptedInfo;
        set
        {
            // HasLicenseAcceptedInfo is raised only when the text actually changes.
            if (SetProperty(ref _licenseAcceptedInfo, value))
            {
                OnPropertyChanged(nameof(HasLicenseAcceptedInfo));
            }
        }
    }

    public bool HasLicenseAcceptedInfo => !string.IsNullOrEmpty(LicenseAcceptedInfo);

    private string _errorMessage = string.Empty;
    public string ErrorMessage
    {
        get => _errorMessage;
        set { if (SetProperty(ref _errorMessage, value)) OnPropertyChanged(nameof(HasError)); }
    }

    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

    private void LoadFromSettings()
    {
        // Countries must hold both entries before SelectedCountry is picked by index below.
        Countries.Clear();
        Countries.Add(new LocalWizardOption("sk", "Slovensko"));
        Countries.Add(new LocalWizardOption("cz", "Česko"));

        // LocalLegislative 1 selects index 1 (Česko); any other value, including 0, falls back to
        // Slovensko.
        SelectedCountry = Countries[Settings.LocalLegislative == 1 ? 1 : 0];
        TenantName = TenantContext?.ActiveTenant?.DisplayName ?? string.Empty;
        CompanyName = Settings.LocalCompanyName;
        Ico = Settings.LocalIco;
        Dic = Settings.LocalDic;
        IcDph = Settings.LocalIcDph;
        IsVatPayer = Settings.LocalIsVatPayer;
        LicenseAccepted = Settings.LocalLicenseAccepted;
        LicenseAcceptedInfo = BuildLicenseAcceptedInfo();
    }

    /// <summary>
    /// Returns text only when the licence is accepted and a positive timestamp is stored, otherwise
    /// an empty string.
    /// </summary>
    private static string BuildLicenseAcceptedInfo()
    {
        if (!Settings.LocalLicenseAccepted)
        {
            return string.Empty;
        }
        long at = Settings.LocalLicenseAcceptedAt;
        if (at <= 0)
        {
            return string.Empty;
        }
        try
        {
            // The stored value is treated as Unix seconds and shown in local time with the current
            // culture; a value outside the range DateTimeOffset accepts throws, and the catch
            // turns that into an empty string.
            var local = DateTimeOffset.FromUnixTimeSeconds(at).ToLocalTime();
            return string.Format(CultureInfo.CurrentCulture, AppResources.SetupCompanyLicenseAcceptedAtMsg, local.DateTime);
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }

    [RelayCommand]
    private async Task OpenLicense()
    {
        // Shows an error toast when the browser could not be opened.
        bool opened = await WebUrl.OpenURL(LicenseUrl);
        if (!opened)
        {
            ToastMessage.MakeText(AppResources.SetupCompanyLicenseOpenFailedMsg, true);
        }
    }

    [RelayCommand]
    private async Task Save()
    {
        ErrorMessage = string.Empty;
        string tenantName = TenantName?.Trim() ?? string.Empty;
        string companyName = CompanyName?.Trim() ?? string.Empty;
        string ico = Ico?.Trim() ?? string.Empty;
        string dic = Dic?.Trim() ?? string.Empty;
        string icDph = IcDph?.Trim() ?? string.Empty;
        // Any key other than "cz", or no selection, counts as Slovak, so IČ DPH is then required.
        bool isSk = SelectedCountry?.Key != "cz";
        if (string.IsNullOrWhiteSpace(tenantName) || string.IsNullOrWhiteSpace(companyName) || string.IsNullOrWhiteSpace(ico) || string.IsNullOrWhiteSpace(dic) || (isSk && string.IsNullOrWhiteSpace(icDph)))
        {
            ErrorMessage = AppResources.SetupCompanyRequiredMsg;
            return;
        }
        // IČO must be exactly 8 digits: "12345678" passes, while "1234567" or "1234567A" fail.
        if (ico.Length != 8 || !ico.All(char.IsDigit))
        {
            ErrorMessage = AppResources.SetupCompanyIcoInvalidMsg;
            return;
        }
        if (!LicenseAccepted)
        {
            ErrorMessage = AppResources.SetupCompanyLicenseRequiredMsg;
            // Stored consent and its displayed time are cleared before asking, so a declined
            // prompt leaves no acceptance behind.
            LicenseConsentGuard.Revoke();
            LicenseAcceptedInfo = string.Empty;

            bool acceptedNow = await LicenseConsentGuard.ConfirmAcceptOrExitAsync();
            if (!acceptedNow)
            {
                // Declined: the licence error message stays visible and nothing is saved.
                return;
            }
            LicenseAccepted = true;
            ErrorMessage = string.Empty;
        }
        try
        {
            var tenantContext = TenantContext;
            var activeTenant = tenantContext?.ActiveTenant;
            // The tenant is renamed only when the name differs under an ordinal, case-sensitive
            // comparison.
            if (tenantContext != null && activeTenant != null && !string.Equals(activeTenant.DisplayName, tenantName, StringComparison.Ordinal))
            {
                activeTenant.DisplayName = tenantName;
                tenantContext.AddOrUpdate(activeTenant);
            }
            Settings.LocalCompanyName = companyName;
            Settings.LocalIco = ico;
            Settings.LocalDic = dic;
            // Czech companies store an empty IČ DPH, whatever was typed.
            Settings.LocalIcDph = isSk ? icDph : string.Empty;
            Settings.LocalIsVatPayer = IsVatPayer;
            // Czech is stored as 1 and Slovak as 0, the same mapping LoadFromSettings reads back.
            Settings.LocalLegislative = !isSk ? 1 : 0;
            TenantLegislation.ApplyLocal(Settings.LocalLegislative);

            LicenseConsentGuard.Accept();

            // If writes are still pending after the flush, the save counts as failed and the page
            // stays open.
            TenantSettingsStore.FlushPending();
            if (TenantSettingsStore.HasPendingWrites)
            {
                ErrorMessage = AppResources.SetupCompanySaveFailedMsg;
                return;
            }

            // The New command is passed back to the previous page, and the success toast appears
            // only after navigation completes.
            await NavigationService.GoBackAsync(new NavigationParameters { { "command", NavigationCommand.New } });
            ToastMessage.MakeText(AppResources.SetupCompanySavedMsg, false);
        }
        catch (Exception ex)
        {
            App.Log?.LogError(ex, "Save company data fail.");
            ErrorMessage = AppResources.SetupCompanySaveFailedMsg;
        }
    }
}
