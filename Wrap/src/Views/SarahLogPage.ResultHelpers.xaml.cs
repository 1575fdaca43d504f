/*
 * Pairs a given string with a true flag in a tuple, through a private static helper nested inside
 * the page class.
 */
using CommunityToolkit.Maui.Core;

namespace Wrap.Views;

public partial class SarahLogPage : BaseContentPage
{
    private sealed partial class ResultHelpers
    {
        private static (string, bool) CreateResult(string value)
        {
            return (value, true);
        }
    }
}
