using CommunityToolkit.Mvvm.Messaging.Messages;

namespace Wrap.ModelsMessages;

/// <summary>An app update (Value = version) is planned to be installed at PlannedAt.</summary>
public class UpdateScheduledMessage : ValueChangedMessage<string>
{
    public UpdateScheduledMessage(string version, DateTime plannedAt) : base(version) => PlannedAt = plannedAt;

    public DateTime PlannedAt { get; }
}
