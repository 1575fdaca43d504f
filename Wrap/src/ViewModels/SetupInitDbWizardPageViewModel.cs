/*
 * Drives the first-run wizard page that collects company data, admin credentials, country and
 * license consent for a local tenant, then creates the tenant and signs its admin in. Picking a
 * country also sets the app language ("cs" for "cz", otherwise "sk") and hides the IcDph field for
 * Czech. CreateLocalTenant checks the input and resolves LocalTenantInitializer from a new DI
 * scope. It then either restarts the app when the new tenant needs that to become active, or signs
 * in through LocalTenantAuthHelper and opens the home page. IsBusy disables the UI during creation
 * and is reset in finally.
 */
using Wrap.Helpers;
using Wrap.Properties;
using Wrap.Services;
using CommunityToolkit.Mvvm.Input;
using Artemis.Shared.Api;
using System.Collections.ObjectModel;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Wrap.ViewModels;

public partial class SetupInitDbWizardPageViewModel : BaseViewModel
{
	public override string HelpKeyRef => HelpKeys.ForSlug("setup-initdb");

	private string _wizardError = string.Empty;
	private bool _isBusy;
	private string _localTenantName = string.Empty;
	private string _localCompanyName = string.Empty;
	private string _localIco = string.Empty;
	private string _localDic = string.Empty;
	private string _localIcDph = string.Empty;
	/// <summary>
	/// The login field starts out pre-filled with "admin".
	/// </summary>
	private string _localAdminLogin = "admin";
	private string _localAdminPassword = string.Empty;
	private string _localAdminPin = string.Empty;
	private bool _licenseAccepted;
	private LocalWizardOption? _selectedLocalCountry;

	public ObservableCollection<LocalWizardOption> LocalCountries { get; } = [];

	public SetupInitDbWizardPageViewModel()
	{
		InitWizard();
	}

	/// <summary>
	/// Resolved from AppServices on every access instead of being cached.
	/// </summary>
	private ITenantContext TenantContext => AppServices.GetService<ITenantContext>();

	public bool IsBusy
	{
		get => _isBusy;
		set
		{
			SetProperty(ref _isBusy, value);
			// IsUIEnabled is derived, so its change has to be raised by hand on every set.
			OnPropertyChanged(nameof(IsUIEnabled));
		}
	}

	public bool IsUIEnabled => !IsBusy;

	public string WizardError
	{
		get => _wizardError;
		set
		{
			// HasError is raised again only when the text actually changed.
			if (SetProperty(ref _wizardError, value))
				OnPropertyChanged(nameof(HasError));
		}
	}

	public bool HasError => !string.IsNullOrEmpty(WizardError);

	public string LocalTenantName
	{
		get => _localTenantName;
		set => SetProperty(ref _localTenantName, value);
	}

	public string LocalCompanyName
	{
		get => _localCompanyName;
		set => SetProperty(ref _localCompanyName, value);
	}

	public string LocalIco
	{
		get => _localIco;
		set => SetProperty(ref _localIco, value);
	}

	public string LocalDic
	{
		get => _localDic;
		set => SetProperty(ref _localDic, value);
	}

	public string LocalIcDph
	{
		get => _localIcDph;
		set => SetProperty(ref _localIcDph, value);
	}

	public string LocalAdminLogin
	{
		get => _localAdminLogin;
		set => SetProperty(ref _localAdminLogin, value);
	}

	public string LocalAdminPassword
	{
		get => _localAdminPassword;
		set => SetProperty(ref _localAdminPassword, value);
	}

	public string LocalAdminPin
	{
		get => _localAdminPin;
		set => SetProperty(ref _localAdminPin, value);
	}

	public bool LicenseAccepted
	{
		get => _licenseAccepted;
		set => SetProperty(ref _licenseAccepted, value);
	}

	[RelayCommand]
	private async Task OpenLicense()
	{
		// When OpenURL reports failure, an error toast is shown instead.
		if (!await WebUrl.OpenURL(LicenseConsentGuard.LicenseUrl))
		{
			ToastMessage.MakeText("Licenčné podmienky sa nepodarilo otvoriť. Skontrolujte pripojenie na internet.", isError: true);
		}
	}

	public LocalWizardOption? SelectedLocalCountry
	{
		get => _selectedLocalCountry;
		set
		{
			// ShowIcDph is refreshed and the language applied on every set, including the first
			// selection made by InitWizard.
			SetProperty(ref _selectedLocalCountry, value);
			OnPropertyChanged(nameof(ShowIcDph));
			ApplyLanguageFromCountry(value);
		}
	}

	/// <summary>
	/// Also true when no country is selected, because null never equals "cz".
	/// </summary>
	public bool ShowIcDph => SelectedLocalCountry?.Key != "cz";

	/// <summary>
	/// For example, "cz" gives "cs"; "sk" or null gives "sk".
	/// </summary>
	private static string LanguageForCountry(LocalWizardOption? country)
		=> country?.Key == "cz" ? "cs" : "sk";

	private void ApplyLanguageFromCountry(LocalWizardOption? country)
	{
		try
		{
			var lang = LanguageForCountry(country);
			// For example, "sk-SK" gives "sk"; a stored value shorter than two characters gives an
			// empty string, which never matches, so the switch always runs.
			var currentLang = Settings.CultureInfo.Length >= 2 ? Settings.CultureInfo.Substring(0, 2) : string.Empty;

			// The setting is overwritten with the two-letter code even when no switch follows, so
			// "sk-SK" becomes "sk".
			Settings.CultureInfo = lang;
			// The culture and the shell menu are refreshed only when the language really changes.
			if (string.Equals(currentLang, lang, StringComparison.OrdinalIgnoreCase))
				return;

			CultureTool.SetCultureInfo(lang);
			(Shell.Current as AppShell)?.UpdateMenuUI();
			LogTools.Log?.LogInformation("Wizard lokálnej prevádzky: jazyk aplikácie prepnutý na {Lang} podľa štátu.", lang);
		}
		catch (Exception ex)
		{
			// The failure is only logged, so a country change never throws out of the setter.
			LogTools.Log?.LogWarning(ex, "Prepnutie jazyka podľa štátu prevádzky zlyhalo.");
		}
	}

	private void InitWizard()
	{
		// The order matters: "sk" sits at index 0 and "cz" at index 1, and the selection below
		// depends on those indexes.
		LocalCountries.Clear();
		LocalCountries.Add(new LocalWizardOption("sk", "Slovensko"));
		LocalCountries.Add(new LocalWizardOption("cz", "Česko"));

		// Both "cs" and "cz" prefixes count as Czech; "cs-CZ" selects Česko, and anything else,
		// empty included, selects Slovensko. This assignment runs ApplyLanguageFromCountry, so
		// constructing the view model can write Settings.CultureInfo.
		var isCzech = Settings.CultureInfo.StartsWith("cs", StringComparison.InvariantCultureIgnoreCase)
			|| Settings.CultureInfo.StartsWith("cz", StringComparison.InvariantCultureIgnoreCase);
		SelectedLocalCountry = isCzech ? LocalCountries[1] : LocalCountries[0];
	}

	[RelayCommand]
	private async Task Cancel()
	{
		await NavigationService.NavigateToAsync("//SignInPage");
	}

	[RelayCommand]
	private async Task CreateLocalTenant()
	{
		// Clears the previous error so HasError is false during a new attempt.
		WizardError = string.Empty;

		var ico = LocalIco?.Trim() ?? string.Empty;
		// A null selection is treated as Slovakia, the same as in ShowIcDph.
		var isSlovakia = SelectedLocalCountry?.Key != "cz";

		// IcDph and the PIN are optional; the IČO is tested after trimming, while the other fields
		// are tested only for whitespace.
		if (string.IsNullOrWhiteSpace(LocalTenantName) ||
		    string.IsNullOrWhiteSpace(LocalCompanyName) ||
		    string.IsNullOrWhiteSpace(ico) ||
		    string.IsNullOrWhiteSpace(LocalDic) ||
		    string.IsNullOrWhiteSpace(LocalAdminLogin) ||
		    string.IsNullOrWhiteSpace(LocalAdminPassword))
		{
			WizardError = "Vyplňte všetky povinné údaje.";
			return;
		}

		// "12345678" passes; "1234567" and "1234567A" fail.
		if (ico.Length != 8 || !ico.All(char.IsDigit))
		{
			WizardError = "IČO musí byť presne 8 číslic.";
			return;
		}

		// Consent is checked after the fields, so the missing-field and IČO messages take
		// priority.
		if (!LicenseAccepted)
		{
			WizardError = "Bez súhlasu s licenčnými podmienkami sa prevádzka nedá vytvoriť.";
			return;
		}

		try
		{
			IsBusy = true;
			AuthService?.ConfigDeviceAuth?.ClearCredentials();

			// The scope is disposed when the try block exits; a null ServiceProvider leaves
			// initializer null and ends in the error below.
			using var scope = AppServices.ServiceProvider?.CreateScope();
			var initializer = scope?.ServiceProvider.GetService<LocalTenantInitializer>();
			if (initializer == null)
			{
				WizardError = "Vytvorenie profilu zlyhalo (inicializátor nedostupný).";
				return;
			}

			ApplyLanguageFromCountry(SelectedLocalCountry);

			// Legislative is 0 for Slovakia and 1 for Czech, and IcDph is emptied for Czech. The
			// login is trimmed and lowercased (" Admin " becomes "admin"), a blank PIN becomes
			// null, and IsVatPayer is always false.
			var options = new LocalTenantCreateOptions
			{
				DisplayName = LocalTenantName.Trim(),
				CompanyName = LocalCompanyName.Trim(),
				Ico = ico,
				Dic = LocalDic.Trim(),
				IcDph = isSlovakia ? (LocalIcDph?.Trim() ?? string.Empty) : string.Empty,
				IsVatPayer = false,
				Legislative = isSlovakia ? 0 : 1,
				LicenseAccepted = LicenseAccepted,
				AdminLogin = LocalAdminLogin.Trim().ToLower(),
				AdminPassword = LocalAdminPassword.Trim(),
				AdminPin = string.IsNullOrWhiteSpace(LocalAdminPin) ? null : LocalAdminPin.Trim(),
				VenueKind = TenantVenueKind.Store,
			};

			// Later code continues on the captured context; the alert below still goes through
			// MainThread.
			var created = await initializer.CreateLocalTenantAsync(options).ConfigureAwait(true);
			// A null result is a failure that came back without an exception.
			if (created == null)
			{
				WizardError = "Vytvorenie profilu zlyhalo.";
				return;
			}

			// On this path the secrets are cleared and the alert is awaited before the restart; if
			// the restart fails, its message is shown, and the method returns without signing in
			// either way.
			if (AppRestartHelper.RequiresRestartToActivate(created.TenantId))
			{
				LocalAdminPassword = string.Empty;
				LocalAdminPin = string.Empty;
				await MainThread.InvokeOnMainThreadAsync(() =>
					((Page)Shell.Current).DisplayAlert(
						AppResources.TenantAddRestartTitle,
						AppResources.TenantCreatedRestartMsg,
						AppResources.DialogOK));

				if (!await AppRestartHelper.RestartAsync())
				{
					WizardError = AppResources.TenantSwitchRestartFailedMsg;
				}
				return;
			}

			TenantProfile? loginProfile = created;
			// A separate scope is used for sign-in. GetRequiredService throws when the service is
			// not registered, and the catch below handles that; localAuth is null only when
			// ServiceProvider is null.
			using var loginScope = AppServices.ServiceProvider?.CreateScope();
			var localAuth = loginScope?.ServiceProvider.GetRequiredService<ILocalAuthService>();
			// Sign-in uses the normalised values from options, that is the lowercased login and
			// trimmed password, not the raw fields.
			if (localAuth == null
				|| !await LocalTenantAuthHelper
					.SignInToLocalTenantAsync(
						localAuth,
						PersonService,
						TenantContext,
						options.AdminLogin,
						options.AdminPassword,
						loginProfile)
					.ConfigureAwait(true))
			{
				// The tenant already exists at this point; only the automatic sign-in failed.
				WizardError = "Profil bol vytvorený, ale prihlásenie zlyhalo. Skúste sa prihlásiť manuálne.";
				return;
			}

			// The credential fields are cleared only after a successful sign-in, or on the restart
			// path above.
			LocalAdminPassword = string.Empty;
			LocalAdminPin = string.Empty;
			await NavigationService.NavigateToAsync("//HomePage");
		}
		catch (Exception ex)
		{
			App.Log?.LogError(ex, "Create local tenant fail.");
			// Only one inner level is included, for example "Outer message -> Inner message".
			var details = ex.InnerException != null
				? $"{ex.Message} -> {ex.InnerException.Message}"
				: ex.Message;
			WizardError = $"Vytvorenie profilu zlyhalo. {details}";
		}
		finally
		{
			// Runs on every path, including the early returns inside the try.
			IsBusy = false;
		}
	}
}

/// <summary>
/// A key/title pair for the country picker; ToString returns Title, so the picker shows the display
/// name while the code compares Key.
/// </summary>
public class LocalWizardOption
{
	public string Key { get; }
	public string Title { get; }

	public LocalWizardOption(string key, string title)
	{
		Key = key;
		Title = title;
	}

	public override string ToString() => Title;
}
