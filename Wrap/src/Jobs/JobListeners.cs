using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Networking;
using Quartz;
using Wrap.Helpers;
using Wrap.ModelsMessages;
using Wrap.Platforms.Windows.Services;

namespace Wrap.Jobs;

/// <summary>
/// Keeps the state of each job in WrapServiceWindows.Jobs (what the screens list and trigger) and
/// sends JobStartedMessage, JobVetoedMessage and JobFinishedMessage.
/// </summary>
public class JobEventsListener : IJobListener
{
    private readonly ILogger<JobEventsListener> _logger;

    public JobEventsListener(ILogger<JobEventsListener> logger) => _logger = logger;

    public string Name => nameof(JobEventsListener);

    /// <summary>The state of the job in WrapServiceWindows.Jobs; added when missing.</summary>
    public static JobDetailState Track(IJobDetail job)
    {
        // Every read or change of the list must lock on the list itself, or two listeners could
        // add the same job twice.
        lock (WrapServiceWindows.Jobs)
        {
            // Jobs are matched by key equality, so the first event for a key creates its row and
            // later events reuse it.
            var state = WrapServiceWindows.Jobs.FirstOrDefault(j => j.JobKey?.Equals(job.Key) == true);
            if (state == null)
            {
                // A job without a description is listed with an empty one.
                state = new JobDetailState { JobKey = job.Key, Name = job.Key.Name, Description = job.Description ?? string.Empty };
                WrapServiceWindows.Jobs.Add(state);
            }
            return state;
        }
    }

    public Task JobToBeExecuted(IJobExecutionContext context, CancellationToken cancellationToken = default)
    {
        // Track is called from every event, so a job that was never reported as added still gets a
        // row.
        var state = Track(context.JobDetail);
        state.StartRun = context.FireTimeUtc;
        state.JobSate = JobStateEnum.Running;
        WeakReferenceMessenger.Default.Send(new JobStartedMessage(context.JobDetail));
        return Task.CompletedTask;
    }

    public Task JobExecutionVetoed(IJobExecutionContext context, CancellationToken cancellationToken = default)
    {
        var state = Track(context.JobDetail);
        // A vetoed run is counted but not marked Running. Only its next fire time moves.
        state.RunSkipped++;
        state.NextRun = context.NextFireTimeUtc;
        _logger.LogInformation("Job {Job} vetoed", context.JobDetail.Key);
        WeakReferenceMessenger.Default.Send(new JobVetoedMessage(context.JobDetail));
        return Task.CompletedTask;
    }

    public Task JobWasExecuted(IJobExecutionContext context, JobExecutionException? jobException, CancellationToken cancellationToken = default)
    {
        var state = Track(context.JobDetail);
        state.LastRun = context.FireTimeUtc;
        state.Duration = context.JobRunTime;
        state.NextRun = context.NextFireTimeUtc;
        // The state returns to Waiting whether the run succeeded or failed.
        state.JobSate = JobStateEnum.Waiting;
        if (jobException != null)
            _logger.LogError(jobException, "Job {Job} failed", context.JobDetail.Key);
        else
            _logger.LogInformation("Job {Job} done in {Duration}", context.JobDetail.Key, context.JobRunTime);
        // The exception is null after a successful run.
        WeakReferenceMessenger.Default.Send(new JobFinishedMessage(context.JobDetail, state, jobException));
        return Task.CompletedTask;
    }
}

/// <summary>Vetoes the triggers of jobs that need the internet (the key in their job data) while offline.</summary>
public class InternetVetoTriggerListener : ITriggerListener
{
    private readonly string _requiresInternetKey;

    public InternetVetoTriggerListener(string requiresInternetKey) => _requiresInternetKey = requiresInternetKey;

    public string Name => nameof(InternetVetoTriggerListener);

    public Task TriggerFired(ITrigger trigger, IJobExecutionContext context, CancellationToken cancellationToken = default) => Task.CompletedTask;

    /// <summary>
    /// Only the presence of the key matters, not its value. Any access other than full Internet,
    /// such as ConstrainedInternet, counts as offline and vetoes the run.
    /// </summary>
    public Task<bool> VetoJobExecution(ITrigger trigger, IJobExecutionContext context, CancellationToken cancellationToken = default)
        => Task.FromResult(context.MergedJobDataMap.ContainsKey(_requiresInternetKey) && Connectivity.Current.NetworkAccess != NetworkAccess.Internet);

    public Task TriggerMisfired(ITrigger trigger, CancellationToken cancellationToken = default) => Task.CompletedTask;

    public Task TriggerComplete(ITrigger trigger, IJobExecutionContext context, SchedulerInstruction triggerInstructionCode, CancellationToken cancellationToken = default) => Task.CompletedTask;
}

/// <summary>Logs the scheduler's events; each job added is listed in WrapServiceWindows.Jobs.</summary>
public class SchedulerEventsListener : ISchedulerListener
{
    private readonly ILogger<SchedulerEventsListener> _logger;

    public SchedulerEventsListener(ILogger<SchedulerEventsListener> logger) => _logger = logger;

    public Task JobAdded(IJobDetail jobDetail, CancellationToken cancellationToken = default)
    {
        // Listing the job when it is added makes it visible before its first run.
        JobEventsListener.Track(jobDetail);
        _logger.LogInformation("Job added {Job}", jobDetail.Key);
        return Task.CompletedTask;
    }

    public Task JobScheduled(ITrigger trigger, CancellationToken cancellationToken = default)
    {
        // The next fire time is null when the trigger will never fire.
        _logger.LogInformation("Trigger {Trigger} scheduled for {Job}, next {Next}", trigger.Key, trigger.JobKey, trigger.GetNextFireTimeUtc());
        return Task.CompletedTask;
    }

    public Task SchedulerError(string msg, SchedulerException cause, CancellationToken cancellationToken = default)
    {
        _logger.LogError(cause, "Scheduler error: {Message}", msg);
        return Task.CompletedTask;
    }

    public Task SchedulerStarted(CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Scheduler started");
        return Task.CompletedTask;
    }

    public Task SchedulerShutdown(CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Scheduler shut down");
        return Task.CompletedTask;
    }

    /// <summary>
    /// The remaining scheduler events need no action.
    /// </summary>
    public Task JobUnscheduled(TriggerKey triggerKey, CancellationToken cancellationToken = default) => Task.CompletedTask;
    public Task TriggerFinalized(ITrigger trigger, CancellationToken cancellationToken = default) => Task.CompletedTask;
    public Task TriggerPaused(TriggerKey triggerKey, CancellationToken cancellationToken = default) => Task.CompletedTask;
    public Task TriggersPaused(string? triggerGroup, CancellationToken cancellationToken = default) => Task.CompletedTask;
    public Task TriggerResumed(TriggerKey triggerKey, CancellationToken cancellationToken = default) => Task.CompletedTask;
    public Task TriggersResumed(string? triggerGroup, CancellationToken cancellationToken = default) => Task.CompletedTask;
    public Task JobDeleted(JobKey jobKey, CancellationToken cancellationToken = default) => Task.CompletedTask;
    public Task JobPaused(JobKey jobKey, CancellationToken cancellationToken = default) => Task.CompletedTask;
    public Task JobInterrupted(JobKey jobKey, CancellationToken cancellationToken = default) => Task.CompletedTask;
    public Task JobsPaused(string jobGroup, CancellationToken cancellationToken = default) => Task.CompletedTask;
    public Task JobResumed(JobKey jobKey, CancellationToken cancellationToken = default) => Task.CompletedTask;
    public Task JobsResumed(string jobGroup, CancellationToken cancellationToken = default) => Task.CompletedTask;
    public Task SchedulerInStandbyMode(CancellationToken cancellationToken = default) => Task.CompletedTask;
    public Task SchedulerStarting(CancellationToken cancellationToken = default) => Task.CompletedTask;
    public Task SchedulerShuttingdown(CancellationToken cancellationToken = default) => Task.CompletedTask;
    public Task SchedulingDataCleared(CancellationToken cancellationToken = default) => Task.CompletedTask;
}
