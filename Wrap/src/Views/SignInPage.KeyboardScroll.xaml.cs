/*
 * Shows or hides a loading overlay when a busy-indicator message arrives, and scrolls ScrLogin so
 * the target field stays above the on-screen keyboard. Keyboard height changes, layout changes and
 * focus restores all lead to AdjustLoginScroll. Only keyboard changes wait for the scroll view to
 * settle, then retry once after 140 ms. The keyboard subscription lasts from Loaded to Unloaded.
 */
namespace Wrap.Views;

public partial class SignInPage : BaseContentPage
{
    public SignInPage() : base(LogKeeper.LogKeeper_Module_Enum.UserModule)
    {
        InitializeComponent();
        WeakReferenceMessenger.Default.Register<ShowBusyIndicatorMessage>(this, (r, m) =>
        {
        	// If no loadingOverlay element is found, the message is ignored; otherwise visibility
        	// is set on the main thread.
        	var loadingOverlay = r.WrapFindByName<Grid>("loadingOverlay");
            if (loadingOverlay != null)
            MainThread.BeginInvokeOnMainThread(() => loadingOverlay.IsVisible = m.Show);
        });

		Loaded        += OnLoadedForKeyboard;
		Unloaded      += OnUnloadedForKeyboard;
		// SafeArea sa meria az po layoute - potom hladame cielove pole, kam scroll.
		LayoutChanged += OnLayoutChangedForKeyboard;
    }

	#region scroll pre klavesnicu
	private void OnLoadedForKeyboard(object? sender, EventArgs e)
	{
		try { KeyboardWatcher.HeightChanged += OnKeyboardHeightForScroll; } catch { }
	}

	private void OnUnloadedForKeyboard(object? sender, EventArgs e)
	{
		// Pairs with the Loaded subscription so this handler stops running once the page is
		// unloaded.
		try { KeyboardWatcher.HeightChanged -= OnKeyboardHeightForScroll; } catch { }
	}

	private void OnLayoutChangedForKeyboard(object? sender, EventArgs e)
	{
		try
		{
			// Re-checks only while the keyboard reports a positive height.
			if (KeyboardWatcher.Height > 0)
				AdjustLoginScroll(waitForKeyboard: false);
		}
		catch { }
	}

	private void OnKeyboardHeightForScroll(double h)
	{
		MainThread.BeginInvokeOnMainThread(() =>
		{
			AdjustLoginScroll(waitForKeyboard: true);
			// Po dokonceni animacie klavesnice skus posunut znova.
			var snapped = h;
			_ = PostKeyboardScrollRetryAsync(snapped);
		});
	}

	protected override void RestoreFocus(Microsoft.Maui.Controls.View? current, View? last)
	{
		base.RestoreFocus(current, last);

		bool belongs = current != null && SearchContentTree(Content, current);
		if (belongs)
			AdjustLoginScroll(waitForKeyboard: false);
	}

	private async Task PostKeyboardScrollRetryAsync(double h)
	{
		await Task.Delay(140);
		if (Math.Abs(KeyboardWatcher.Height - h) > 1)
			return; // klavesnica sa medzitym zatvorila/zmenila
		AdjustLoginScroll(waitForKeyboard: false);
	}

	private bool _scrolling = false;

	private async Task AdjustLoginScroll(bool waitForKeyboard)
	{
		// While an earlier adjustment is still awaiting, _scrolling drops new calls, so
		// overlapping triggers cannot start competing scrolls.
		if (_scrollTarget == null || ScrLogin == null || _scrolling)
			return;

		_scrolling = true;
		try
		{
			if (waitForKeyboard)
			{
				// Pocka na ustalenie vysky scrLogin (najviac 20 opakovani).
				double lastH = ScrLogin.Height;
				// Polls every 50 ms until two readings differ by under 1, for at most about one
				// second, then waits 50 ms more.
				for (int i = 0; i < 20; i++)
				{
					await Task.Delay(50);
					if (Math.Abs(ScrLogin.Height - lastH) < 1)
						break;
					lastH = ScrLogin.Height;
				}
				await Task.Delay(50);
			}

			// Ci ciel medzitym nezmizol.
			var target = _scrollTarget;
			if (target == null || !target.IsVisible)
				return;

			double visibleH = ScrLogin.Height;
			if (visibleH <= 0)
				return;

			// Ak ContentSize.Height nie je zname, pouzije sa Content.Height.
			var contentH = ScrLogin.ContentSize.Height > 0
				? ScrLogin.ContentSize.Height
				: (ScrLogin.Content?.Height ?? 0);
			double maxScroll = contentH - visibleH;
			if (maxScroll <= 0)
				return;

			// Spodok pola v obsahu + marza musi byt vo viditelnej casti.
			double targetBottom = ContentOffsetY(target) + target.Height + ScrollBottomGap;
			// Example: a target bottom of 900 with a 500-high viewport and maxScroll 300 gives
			// 400, which is clamped to 300.
			double desired = Math.Clamp(targetBottom - visibleH, 0, maxScroll);

			// Uz je v okne + marza - ScrollToAsync netreba volat.
			if (desired <= ScrLogin.ScrollY + 1)
				return;

			// Reached only when desired lies below the current offset, so this adjustment only
			// scrolls downward.
			await ScrLogin.ScrollToAsync(0, desired, animated: true);
		}
		catch
		{
		}
		finally
		{
			_scrolling = false;
		}
	}
	#endregion
}
