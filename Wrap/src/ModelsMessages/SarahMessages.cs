using CommunityToolkit.Mvvm.Messaging.Messages;
using Quartz;
using Sarah;
using Wrap.Helpers;

namespace Wrap.ModelsMessages;

/// <summary>The licences the cloud's feed holds for this store (CheckUpdateJob → WrapServiceWindows).</summary>
public class UpdateLicensesMessage : ValueChangedMessage<List<Sarah.License.License>>
{
    public UpdateLicensesMessage(List<Sarah.License.License> value) : base(value) { }
}

/// <summary>The number of licences Sarah holds after an update of them.</summary>
public class SarahUpdateLicensesNoMessage : ValueChangedMessage<int>
{
    public SarahUpdateLicensesNoMessage(int value) : base(value) { }
}

/// <summary>A change of the Sarah server's state.</summary>
public class SarahStatusChangedMessage : ValueChangedMessage<SarahGlobalEvents.StateChange>
{
    public SarahStatusChangedMessage(SarahGlobalEvents.StateChange value) : base(value) { }
}

/// <summary>A newer app version (Value) the update feed offers, and its package.</summary>
public class UpdateAvailableMessage : ValueChangedMessage<string>
{
    public UpdateAvailableMessage(string version, string downloadUrl) : base(version) => DownloadUrl = downloadUrl;

    public string DownloadUrl { get; }
}

public class JobStartedMessage : ValueChangedMessage<IJobDetail>
{
    public JobStartedMessage(IJobDetail value) : base(value) { }
}

public class JobVetoedMessage : ValueChangedMessage<IJobDetail>
{
    public JobVetoedMessage(IJobDetail value) : base(value) { }
}

/// <summary>A job ended: its state, and the exception when it failed.</summary>
public class JobFinishedMessage : ValueChangedMessage<IJobDetail>
{
    public JobFinishedMessage(IJobDetail value, JobDetailState jobDetailState, JobExecutionException? jobEx) : base(value)
    {
        JobDetailState = jobDetailState;
        JobEx = jobEx;
    }

    public JobDetailState JobDetailState { get; }

    public JobExecutionException? JobEx { get; }
}
