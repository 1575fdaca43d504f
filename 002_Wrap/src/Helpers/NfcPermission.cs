using Microsoft.Maui.ApplicationModel;
using Sarah.Models;

namespace Wrap.Helpers;

/// <summary>
/// Uses the base platform permission behaviour unchanged.
/// </summary>
public class NfcPermission : Permissions.BasePlatformPermission
{
}
