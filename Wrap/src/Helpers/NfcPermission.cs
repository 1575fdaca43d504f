/*
 * Declares an NFC permission that keeps the base platform permission behaviour.
 */
using Microsoft.Maui.ApplicationModel;

namespace Wrap.Helpers;

public class NfcPermission : Permissions.BasePlatformPermission
{
}
