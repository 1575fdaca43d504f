/*
 * Pages built in code over a BaseViewModel. The generic base stores the view model as the binding
 * context and exposes it already cast. DetailsPage binds its title, image, labels and Back button
 * to DetailsViewModel, and the button reuses the BackButtonTappedCommand generated in
 * BaseViewModel.
 */
using CommunityToolkit.Maui.Markup;
using System.Collections.Generic;


namespace Wrap;

abstract class BaseContentPage<TViewModel> : ContentPage
	where TViewModel : BaseViewModel
{
	protected BaseContentPage(TViewModel viewModel)
	{
		base.BindingContext = viewModel;
	}

	/// <summary>
	/// The cast throws if something later replaces BindingContext with an object of another type.
	/// </summary>
	protected TViewModel BindingContext => (TViewModel)base.BindingContext;
}


class DetailsPage : BaseContentPage<DetailsViewModel>
{
	public DetailsPage(DetailsViewModel detailsViewModel) : base(detailsViewModel)
	{
		this.Bind(TitleProperty, static (DetailsViewModel vm) => vm.LibraryTitle);
		// Only the Shell back button label changes here; the navigation itself is unchanged.
		Shell.SetBackButtonBehavior(this, new BackButtonBehavior() { TextOverride = "List" });

		Content = new VerticalStackLayout
		{
			Spacing = 12,
			Children =
			{
				new Image()
					.Center()
					.Size(250)
					.Bind(Image.SourceProperty, static (DetailsViewModel vm) => vm.LibraryImageSource),

				new Label()
					.Center()
					.Font(size: 24, bold: true)
					.Bind(Label.TextProperty, static (DetailsViewModel vm) => vm.LibraryTitle),

				new Label()
					.Center()
					.Font(size: 16, italic: true)
					.Bind(Label.TextProperty, static (DetailsViewModel vm) => vm.LibraryDescription),

				new Button()
					.Text("Back")
					.Bind(Button.CommandProperty, static (DetailsViewModel vm) => vm.BackButtonTappedCommand, mode: BindingMode.OneTime)
			}
		}.Center()
			.Padding(12);
	}
}
