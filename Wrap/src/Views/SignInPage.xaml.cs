/*
 * Code-behind for the sign-in page: it wires the entry fields, tenant rows and language picker to
 * a SignInPageViewModel and leaves login and tenant actions to that model. When the password or
 * PIN field gains focus, the matching login button becomes the scroll target. ScrollToTargetAsync
 * then scrolls ScrLogin so that the button clears the bottom edge, and it runs again on resizes
 * and text edits while a target is set. The _scrolling flag stops scroll runs from overlapping.
 * OnDisappearing clears the target so that late callbacks do nothing.
 */
using CommunityToolkit.Mvvm.Input;

using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;

using Wrap.Helpers;
using Wrap.ViewModels;

namespace Wrap.Views;

public partial class SignInPage : BaseContentPage
{
	View? _scrollTarget;
	bool _scrolling;
	const double ScrollBottomGap = 12;
	/// <summary>
	/// If BindingContext is not a SignInPageViewModel, each access returns a new instance that is
	/// not bound to the page.
	/// </summary>
	SignInPageViewModel Model => BindingContext as SignInPageViewModel ?? new SignInPageViewModel();

	private void OnTenantRowTapped(object? sender, TappedEventArgs e)
	{
		// Only rows whose binding context is a TenantListItem select a tenant; taps on any other
		// row are ignored.
		var item = (sender as BindableObject)?.BindingContext as TenantListItem;
		if (item is null) return;
		Model.SelectTenantCommand.Execute(item.Profile);
	}

	public SignInPage()
	{

		InitializeComponent();
		TenantList.ItemTemplate = CreateTenantRowTemplate();

		this.BindingContext = new SignInPageViewModel();

		// Pressing Enter in the email field moves focus to the password field, while Enter in the
		// password or name field starts a login.
		EntEmail.Completed += (s, e) => { EntPassword.Focus(); };
		EntPassword.Completed += (s, e) =>
		{
			Model.LoginUser();
		};
		EntName.Completed += (s, e) =>
		{
			Model.LoginUser();
		};
		EntPIN.Completed += (s, e) =>
		{
			Model.LoginPIN(null);
		};
		// The scroll view resizes when the keyboard shows or hides, so the target is scrolled into
		// view again, but only while one is set.
		ScrLogin.SizeChanged += (s, e) =>
		{
			if (_scrollTarget != null)
				_ = ScrollToTargetAsync(false);
		};
		// This runs after BindingContext is assigned, so the command lands on the bound model.
		Model.FocusCommand = new RelayCommand(FocusMethod);
		SelectLang.ItemsSource = CultureTool.Languages;
		if (Settings.DebugMode)
		{
			ToolbarItems.Add(new ToolbarItem
			{
				Text = Properties.AppResources.SignInTenantAdd,
				Order = ToolbarItemOrder.Secondary,
				Priority = 10,
				Command = Model.AddTenantCommand
			});
		}
	}

	
	private void FocusMethod()
	{
		MainThread.BeginInvokeOnMainThread(() =>
		{
			try
			{
				if (StcPIN.IsVisible)
				{
					EntPIN.Focus();
				}
				// The PIN section is checked first, so if both sections are visible, the email
				// section's focus call runs last and wins.
				if (StcEmail.IsVisible)
				{
					if (EntName.IsVisible && !EntName.IsReadOnly && string.IsNullOrEmpty(EntName.Text))
					{
						EntName.Focus();
					}
					else if (EntEmail.IsVisible && !EntEmail.IsReadOnly && string.IsNullOrEmpty(EntEmail.Text))
					{
						EntEmail.Focus();
					}
					else
					{
						EntPassword.Focus();
						// Focus goes to the password field last, with the cursor at the end of any
						// existing text.
						if(!string.IsNullOrEmpty(EntPassword.Text))
							EntPassword.CursorPosition = EntPassword.Text.Length;
					}
				}
			}
			catch
			{
			}
		});
	}

	protected override void OnAppearing()
	{
		base.OnAppearing();
		SoftInputModeHelper.UseAdjustResize();
		if (DeviceInfo.Platform == DevicePlatform.WinUI || Settings.UnattendMode)
			logoTop.Source = new FileImageSource { File = "bghome_logo2.png" };
		else
			logoTop.Source = new FileImageSource { File = "bghome_logo.png" };
		string curLang;
		try
		{
			// Any exception falls back to "en", including a null default culture or a culture name
			// shorter than two characters.
			curLang = System.Globalization.CultureInfo.DefaultThreadCurrentCulture.Name.Substring(0, 2);
		}
		catch (Exception)
		{
			curLang = "en";
		}
		var lang = CultureTool.Languages.FirstOrDefault(x => x.Code == curLang);
		// If the current language is not in the list, English is selected.
		lang ??= CultureTool.Languages.FirstOrDefault(x => x.Code == "en");
		SelectLang.SelectedItem = lang;
		if (BindingContext != null)
			Model.OnAppearing();
		FocusMethod();
	}

	protected override void OnDisappearing()
	{
		// Caller's may still try and scroll after this - so flush it out
		_scrollTarget = null;
		SoftInputModeHelper.RestorePrevious();
		if (BindingContext != null)
			Model.OnDisappearing();
		base.OnDisappearing();
	}


	private void EntEmail_TextChanged(object sender, TextChangedEventArgs e)
	{
		if(e == null || sender == null || EntEmailMsg == null)
			return;
		// The message shows only when a non-empty field is emptied, so a field that starts empty
		// shows no message until the user clears it.
		if(string.IsNullOrEmpty(e.NewTextValue) && !string.IsNullOrEmpty(e.OldTextValue))
		{
			EntEmailMsg.Text = Properties.AppResources.EnterValidEmailOrLogin;
			EntEmailMsg.IsVisible = true;
		}
		else
		{
			EntEmailMsg.IsVisible = false;
		}
	}

	private void EntPassword_TextChanged(object sender, TextChangedEventArgs e)
	{
		if(e == null || sender == null || EntPasswordMsg == null)
			return;
		if(string.IsNullOrEmpty(e.NewTextValue) && !string.IsNullOrEmpty(e.OldTextValue))
		{
			EntPasswordMsg.Text = Properties.AppResources.EnterValidPassword;
			EntPasswordMsg.IsVisible = true;
		}
		else
		{
			EntPasswordMsg.IsVisible = false;
		}
		// Showing or hiding the message shifts the layout, so the scroll target is checked again.
		_ = ScrollToTargetAsync(false);
	}
	private void EntPIN_TextChanged(object sender, TextChangedEventArgs e)
	{
		if (e == null || sender == null || EntPINMsg == null)
			return;
		if (string.IsNullOrEmpty(e.NewTextValue) && !string.IsNullOrEmpty(e.OldTextValue))
		{
			EntPINMsg.Text = Properties.AppResources.EnterValidPIN;
			EntPINMsg.IsVisible = true;
		}
		else
		{
			EntPINMsg.IsVisible = false;
		}
		_ = ScrollToTargetAsync(false);
	}
	private void OnPasswordFocused(object sender, FocusEventArgs e)
	{
		// When the field loses focus, the target is cleared, and pending size-change scrolls stop.
		SetScrollTarget(e.IsFocused ? BtnLogin : null);
	}
	private void OnPINFocused(object sender, FocusEventArgs e)
	{
		SetScrollTarget(e.IsFocused ? BtnLoginPIN : null);
	}
	private void SetScrollTarget(View? target)
	{
		_scrollTarget = target;
		if (target is not null)
			_ = ScrollToTargetAsync(true);
	}

	async Task ScrollToTargetAsync(bool waitForKeyboard)
	{
		// A call that arrives while a scroll is running is dropped, not queued.
		if (_scrollTarget == null || _scrolling) return;
		if (ScrLogin.Height <= 0 || ScrLogin.ContentSize.Height <= 0) return; // prvi layout še ni bil
		_scrolling = true;
		try
		{
			// The wait gives the keyboard time to resize the view: 350 ms for a new focus, 300 ms
			// otherwise.
			if (waitForKeyboard)
				await Task.Delay(350);
			else
				await Task.Delay(1500 / 5);
			var targetY = ContentOffsetY(_scrollTarget);
			var visibleHeight = ScrLogin.Height;
			var viewTop = targetY - ScrLogin.ScrollY;
			var viewBottom = viewTop + _scrollTarget.Height;
			bool ol = false;
			// For example, with height 600, ScrollY 100, targetY 650 and a target 50 high: viewTop
			// is 550 and viewBottom is 600, which is over 588, so newY is 650 + 50 - 600 + 12 =
			// 112.
			if (viewBottom > visibleHeight - ScrollBottomGap)
			{
				ol= true;
				var newY = targetY + _scrollTarget.Height - visibleHeight + ScrollBottomGap;
				await ScrLogin.ScrollToAsync(0, newY, true);
			}
			else if (viewTop < 0)
			{
				ol = true;
				var newY = targetY;
				await ScrLogin.ScrollToAsync(0, newY, true);
			}
			if(ol)
				await ScrLogin.ScrollToAsync(0, targetY, true);
		}
		finally
		{
			_scrolling = false;
		}
	}
	double ContentOffsetY(View target)
	{
		double y = 0;
		Element? current = target;

		// Each Y is relative to its parent, so summing up to ScrLogin gives the offset inside the
		// scroll content; for example, a button at Y 40 inside a stack at Y 300 gives 340.
		while (current is VisualElement ve && current != ScrLogin)
		{
			y += ve.Y;
			current = current.Parent;
		}

		return y;
	}
	private void EntName_TextChanged(object sender, TextChangedEventArgs e)
	{
		if (e == null || sender == null)
			return;
	}

	private void Picker_SelectedIndexChanged(object sender, EventArgs e)
	{
		if(e == null || sender == null)
			return;
		var picker = SelectLang;
		CultureTool.Language? item = picker.SelectedItem as CultureTool.Language;
		// Nothing changes when the selected code equals the current UI culture name.
		if (item != null && item.Code != System.Globalization.CultureInfo.CurrentUICulture.Name)
			Model.ChangeLanguage(item.Code);
	}
	
}
