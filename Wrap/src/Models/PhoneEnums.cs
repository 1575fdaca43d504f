namespace Wrap.Models;

/// <summary>Call state of the phone, sent to the server as a number (ApiServices.PhoneStateAsync).</summary>
public enum EnumPhoneState
{
    Idle,
    Ringing,
    OffHook,
}

/// <summary>Direction of the call, sent as a number.</summary>
public enum EnumPhoneDirection
{
    Incoming,
    Outgoing,
}
