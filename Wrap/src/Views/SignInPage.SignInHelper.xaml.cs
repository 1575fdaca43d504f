/*
 * Nests an empty sealed class inside SignInPage, visible only within it.
 */
using Wrap.Helpers;
using Wrap.ViewModels;

namespace Wrap.Views
{
    public partial class SignInPage : BaseContentPage
    {
        private sealed class SignInHelper
        {
        }
    }
}
