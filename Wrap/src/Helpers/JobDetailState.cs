/*
 * Holds the bindable state of one scheduled job: its key, name, run times, state and a progress
 * reporter whose reports are turned into ProgressDescription. The reporter and its id are created
 * together on first request. Setting JobSate also updates IsRunning and JobStateInt, so bindings
 * on any of the three stay in step.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Quartz;
using Wrap.Maui.Data;
namespace Wrap.Helpers;
public partial class JobDetailState : ObservableObject
{
    private Guid _progressId;
    private Progress<ProgressInfo>? _progressInfo;
    /// <summary>
    /// Created on first access together with a new id. GetProgressInfo reads this getter before
    /// reading _progressId, because arguments are evaluated left to right, so the id is assigned
    /// before it is read.
    /// </summary>
    private Progress<ProgressInfo>? ProgressInfoProgress
    {
        get
        {
            if (_progressInfo == null)
            {
                _progressInfo = new Progress<ProgressInfo>(p => UpdateProgressDescription(p));
                _progressId = Guid.NewGuid();
            }
            return _progressInfo;
        }
    }
    public Tuple<Progress<ProgressInfo>, Guid> GetProgressInfo() => new(ProgressInfoProgress, _progressId);


    /// <summary>
    /// A null report clears the description. Any exception from ToString is swallowed so that a
    /// failing report does not escape the progress callback.
    /// </summary>
    private void UpdateProgressDescription(ProgressInfo p)
    {
        try
        {
            ProgressDescription = p?.ToString() ?? string.Empty;
        }
        catch
        {
        }
    }

    public JobKey? JobKey { get; set; } = null!;
    /// <summary>
    /// Falls back to "none" when no job key is set.
    /// </summary>
    public string Group => JobKey?.Group ?? "none";
    public Func<string, bool>? SubscribeJobTagFunc { get; set; }
    
    public string Name { get; set; } = string.Empty;

    [ObservableProperty()]
    TimeSpan? duration = null!;

    JobStateEnum _jobState = JobStateEnum.Waiting;
    public JobStateEnum JobSate
    {
        get => _jobState;
        set
        {
            // The early return keeps an unchanged value from raising change notifications.
            if (_jobState == value) return;

            _jobState = value;
            OnPropertyChanged(nameof(JobSate));
            // SetProperty raises a change only when the value differs; for example, setting
            // Running turns IsRunning true and stores its enum number in JobStateInt.
            SetProperty(ref isRunning, value == JobStateEnum.Running, nameof(IsRunning));
            SetProperty(ref jobStateInt, (int)value, nameof(JobStateInt));
        }
    }

    [ObservableProperty()]
    int jobStateInt = (int)JobStateEnum.Waiting;

    public string Description { get; set; } = string.Empty;

    [ObservableProperty()]
    [NotNull]
    string? progressDescription = string.Empty;

    [ObservableProperty()]
    bool isRunning = false;

    [ObservableProperty()]
    DateTimeOffset? lastRun = null!;

    [ObservableProperty()]
    DateTimeOffset? nextRun = null!;

    public DateTimeOffset? StartRun { get; set; } = null;

    public int RunSkipped { get; set; } = 0;

    /// <summary>
    /// Returns false when no subscribe function is assigned.
    /// </summary>
    public bool SubscribeJobTag(string jobTag) => SubscribeJobTagFunc?.Invoke(jobTag) ?? false;
}
