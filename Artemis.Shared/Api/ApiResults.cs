using Artemis.Shared.Data;

namespace Artemis.Shared.Api;

/// <summary>The store lookup's answer: the ident of the store a typed name belongs to.</summary>
public class ApiResponseBase
{
    public string AppIdent { get; set; }
}

public class ApiError
{
    /// <summary>The HTTP status of the answer; 0 when no answer came.</summary>
    public int Code { get; set; }
    public string Message { get; set; }
}

/// <summary>The result of one call: the answer, or the error, or IsOffline when the server could not be reached.</summary>
public class ApiResult<T>
{
    public T Response { get; set; }
    public ApiError Error { get; set; }
    public bool IsOffline { get; set; }

    public bool IsOk() => Error is null && !IsOffline;
}

public enum ApiLoginGrantTypes
{
    Password,
}

public class RegisterDeviceResponse
{
    public CredentialsTokenBase DeviceCredentials { get; set; }
    public DeviceItem Device { get; set; }
}

public class ValidateAccessTokenResponse
{
    public User User { get; set; }
    public int? ValidToTimestamp { get; set; }
}
