namespace Callisto.Api.Data.Response;

public class ApiGetVenueIdentResponse
{
    public string Ident { get; set; }
    public string Message { get; set; }
}

public class ApiGetVenueInformationResponse
{
    public string VenueName { get; set; }
    /// <summary>Country of the venue's legislation ("SK", "CZ").</summary>
    public string Legislative { get; set; }
}

public class ApiTokenResponse
{
    public DateTime? TokenExpiration { get; set; }
}

public class ApiRegisterDeviceResponse
{
    public string Message { get; set; }
    /// <summary>The device's token (Guid = the device id), as the sign-in service issues it.</summary>
    public Artemis.Shared.Data.CredentialsTokenBase DeviceCredentials { get; set; }
}
