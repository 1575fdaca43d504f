/*
 * Supplies the parameterless constructor of the partial page class, whose only work is building
 * the page from its XAML markup.
 */
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Platform;
using Wrap.ViewModels.Sarah;
using Wrap.ViewModels.Sarah.ScaleWeight;
using Wrap.ViewModels.Sarah.Drawer;
using Wrap.ViewModels.Sarah.Print;
using Wrap.ViewModels.Sarah.Scanner;
using Wrap.ViewModels.Sarah.Display;
using Wrap.ViewModels.Sarah.PayTerm;
using Wrap.ViewModels.Sarah.PayKVerkom;
using Wrap.ViewModels.Sarah.FiskalPRO;
using Wrap.ViewModels.Sarah.Efox;
using Wrap.ViewModels.Sarah.Aegas;
using Wrap.ViewModels.Sarah.PC3000;
using Wrap.Assets.Styles;
namespace Wrap.Views;

public partial class SarahLogPage : BaseContentPage
{
	public SarahLogPage ()
	{
		// Generated from the page's XAML, this call creates the declared elements, so any code
		// that uses named elements must come after it.
		InitializeComponent();
	}
}
