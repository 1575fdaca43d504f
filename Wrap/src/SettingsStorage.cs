using Sarah;
using Wrap.Services;

namespace Wrap;

public static partial class Settings
{
    private static readonly TenantSarahStorage _storage = new();

    /// <summary>Sarah's persisted variables of the active store.</summary>
    public static IStoragePersistVariables Storage => _storage;
}
