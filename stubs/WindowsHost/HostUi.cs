// Stands in for the user in front of the Windows screen: the host's log (console), and the
// answers to what the app asks (alerts, action sheets, prompts, file and folder choosers). Answers given
// ahead in Answers are used first; without one an alert is accepted, an action sheet gets its
// first choice, a prompt keeps its initial text, a file chooser is closed and a folder chooser takes the folder it opens in.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;

namespace WindowsHost;

public static class HostUi
{
    /// <summary>Answers for the next dialogs, in order: a button's text, a prompt's text, a folder's path.</summary>
    public static ConcurrentQueue<string> Answers { get; } = new();

    /// <summary>The last lines the host logged (dialogs and their answers, toasts, navigation).</summary>
    public static ConcurrentQueue<string> Shown { get; } = new();

    public static void Log(string line)
    {
        Shown.Enqueue(line);
        while (Shown.Count > 1000 && Shown.TryDequeue(out _)) { }
        Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} [host] {line}");
    }

    /// <summary>The answer that leaves an alert open: the user has not answered it (yet).</summary>
    public const string Unanswered = "\u0001unanswered";

    internal static Task<bool> Alert(Page page, AlertArguments a)
    {
        var answer = Answers.TryDequeue(out var given) ? given : a.Accept ?? a.Cancel;
        if (answer == Unanswered)
        {
            Log($"alert \"{a.Title}\": {a.Message} [{a.Accept}/{a.Cancel}] -> (left open)");
            return new TaskCompletionSource<bool>().Task;
        }
        bool accepted = a.Accept != null && answer != a.Cancel;
        Log($"alert \"{a.Title}\": {a.Message} [{a.Accept}/{a.Cancel}] -> {answer}");
        return Task.FromResult(accepted);
    }

    internal static Task<string> ActionSheet(Page page, ActionSheetArguments a)
    {
        var answer = Answers.TryDequeue(out var given) ? given : a.Buttons?.FirstOrDefault() ?? a.Destruction ?? a.Cancel;
        Log($"action sheet \"{a.Title}\": [{string.Join(", ", a.Buttons ?? Enumerable.Empty<string>())}] -> {answer}");
        return Task.FromResult(answer);
    }

    internal static Task<string> Prompt(Page page, PromptArguments a)
    {
        var answer = Answers.TryDequeue(out var given) ? given : a.InitialValue ?? string.Empty;
        Log($"prompt \"{a.Title}\": {a.Message} -> {answer}");
        return Task.FromResult(answer);
    }

    /// <summary>A toast notification of the app.</summary>
    public static void ShowToast(string text) => Log("toast: " + text);

    /// <summary>The file chooser: the file the user picks (a queued path), none when he closes it (nothing queued, or "").</summary>
    public static string? PickFile(string? title)
    {
        var answer = Answers.TryDequeue(out var given) ? given : null;
        Log($"file chooser \"{title}\" -> {answer}");
        return string.IsNullOrEmpty(answer) ? null : answer;
    }

    /// <summary>The folder chooser: the folder the user picks, null when he cancels (answer "").</summary>
    public static string? PickFolder(string? initialPath)
    {
        var answer = Answers.TryDequeue(out var given) ? given : initialPath;
        Log($"folder chooser at {initialPath} -> {answer}");
        return string.IsNullOrEmpty(answer) ? null : answer;
    }
}
