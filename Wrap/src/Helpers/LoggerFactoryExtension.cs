/*
 * Sets up app-wide logging. Serilog writes through an async buffer into rolling files in the
 * app-data logs folder, and is exposed as Microsoft.Extensions.Logging through a lazily built
 * factory and one logger named "Android". A shared LoggingLevelSwitch changes the minimum level at
 * runtime. A sink monitor exposes the async queue, so FlushLogs can wait for it to drain. The
 * static wrapper methods swallow any logging failure, and extension methods add exception logging
 * and a TraceEventType mapping.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Storage;
using Serilog;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;
using Serilog.Extensions.Logging;
using Serilog.Sinks.Async;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace Wrap.Helpers;

public static class LoggerExtensions
{
    /// <summary>
    /// Uses the exception message as the message template, with args filling its placeholders.
    /// </summary>
    public static void LogException(this ILogger logger, Exception ex, params object?[] args)
    {
        logger.Log(LogLevel.Error, ex, ex.Message, args);
    }
    public static void LogException(this ILogger logger, Exception ex, string exceptionMessage, params object?[] args)
    {
        logger.Log(LogLevel.Error, ex, exceptionMessage, args);
    }

    /// <summary>
    /// Verbose maps to Debug; Start, Stop and any other value map to Trace.
    /// </summary>
    internal static LogLevel ToLogLevel(this TraceEventType logLevel) => logLevel switch
    {
        TraceEventType.Critical => LogLevel.Critical,
        TraceEventType.Error => LogLevel.Error,
        TraceEventType.Warning => LogLevel.Warning,
        TraceEventType.Information => LogLevel.Information,
        TraceEventType.Verbose => LogLevel.Debug,
        _ => LogLevel.Trace
    };

}

public class LogTools
{
    /// <summary>
    /// Written directly by AppendRawLog, bypassing Serilog and its level switch.
    /// </summary>
    public const string RawLogFileName = "log_diag.log";

    private static readonly string TAG = typeof(LogTools).FullName ?? string.Empty;

    /// <summary>
    /// Built on first LoggerFactory access. The false argument tells SerilogLoggerFactory not to
    /// dispose the Serilog logger, which is closed through Serilog.Log.CloseAndFlush instead.
    /// </summary>
    private static readonly Lazy<ILoggerFactory> loggerFactory =
        new(() => new SerilogLoggerFactory(CreateConfigLogger(LogDir), false));

    private static readonly AsyncSinkMonitor _asyncMonitor = new();

    /// <summary>
    /// The configuration holds this same switch, so changing MinimumLevel later affects the live
    /// logger.
    /// </summary>
    private static LoggingLevelSwitch levelSwitch = new(LogEventLevel.Information);

    private static readonly Lazy<ILogger> log = new(() => LoggerFactory.CreateLogger("Android"));

    /// <summary>
    /// Creates the folder on any access where it is missing.
    /// </summary>
    public static string LogDir
    {
        get
        {
            var dir = Path.Combine(FileSystem.Current.AppDataDirectory, "logs");
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);
            return dir;
        }
    }

    public static ILoggerFactory LoggerFactory => loggerFactory.Value;

    private static Serilog.ILogger CreateConfigLogger(string dir, string filename = "log_.log")
    {
        try
        {
            var logFile = Path.Combine(dir, filename);
            // Events queue in a 10000-entry buffer, and new events are dropped rather than
            // blocking once it is full. Files roll daily or at 250000 bytes, at most 100 are kept,
            // and they flush to disk every 30 seconds.
            var config = new LoggerConfiguration()
                .WriteTo.Async(sink => sink.File(logFile,
                        outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                        fileSizeLimitBytes: 250000,
                        flushToDiskInterval: TimeSpan.FromSeconds(30),
                        rollingInterval: RollingInterval.Day,
                        rollOnFileSizeLimit: true,
                        retainedFileCountLimit: 100),
                    bufferSize: 10000,
                    blockWhenFull: false,
                    monitor: _asyncMonitor);
            config.MinimumLevel.ControlledBy(levelSwitch);
            // The initial level is Information in debug mode and Warning otherwise.
            levelSwitch.MinimumLevel = Settings.DebugMode ? LogEventLevel.Information : LogEventLevel.Warning;
            var logger = config.CreateLogger();
            // Also set as the global Serilog logger, so FlushLogsForShutdown closes this instance.
            Serilog.Log.Logger = logger;
            return logger;
        }
        catch (Exception ex)
        {
            throw new Exception("Can't create loger", ex);
        }
    }

    public static void AppendRawLog(string message)
    {
        try
        {
            File.AppendAllText(Path.Combine(LogDir, RawLogFileName),
                $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz} [RAW] {message}{Environment.NewLine}");
        }
        catch (Exception)
        {
        }
    }

    public static void FlushLogsForShutdown()
    {
        try
        {
            Serilog.Log.CloseAndFlush();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Polls every 20 ms until the async queue is empty or 2 seconds pass, then sleeps 50 ms more.
    /// With no inspector, which means the sink has not started, only the 50 ms sleep happens.
    /// </summary>
    public static void FlushLogs()
    {
        try
        {
            var inspector = _asyncMonitor.Inspector;
            if (inspector != null)
            {
                var sw = Stopwatch.StartNew();
                while (inspector.Count > 0 && sw.Elapsed < TimeSpan.FromSeconds(2))
                    Thread.Sleep(20);
            }
            Thread.Sleep(50);
        }
        catch (Exception)
        {
        }
    }

    public static void SetLoggingMinimumLevel(LogLevel minimumLevel)
    {
        // None leaves the current level unchanged.
        if (minimumLevel == LogLevel.None)
            return;

        levelSwitch.MinimumLevel = ToLogEventLevel(minimumLevel);
        LogInfo(TAG, "Log Level changed to " + levelSwitch.MinimumLevel.ToString());
    }

    /// <summary>
    /// Critical and any unlisted value map to Fatal.
    /// </summary>
    private static LogEventLevel ToLogEventLevel(LogLevel level) => level switch
    {
        LogLevel.Trace => LogEventLevel.Verbose,
        LogLevel.Debug => LogEventLevel.Debug,
        LogLevel.Information => LogEventLevel.Information,
        LogLevel.Warning => LogEventLevel.Warning,
        LogLevel.Error => LogEventLevel.Error,
        _ => LogEventLevel.Fatal
    };

    public static ILogger Log => log.Value;

    public static void LogInfo(string TAG, string message, params object[] args)
    {
        try
        {
            // The template receives TAG as its first argument and the whole args array as its
            // second.
            Log?.LogInformation(message, TAG, args);
        }
        catch (Exception)
        {
        }
    }

    public static void LogError(string TAG, string message, params object[] args)
    {
        try
        {
            Log?.LogError(message, TAG, args);
        }
        catch (Exception)
        {
        }
    }

    public static void LogDebug(string TAG, string message, params object[] args)
    {
        try
        {
            Log?.LogDebug(message, TAG, args);
        }
        catch (Exception)
        {
        }
    }

    public static void LogWarning(string TAG, string message, params object[] args)
    {
        try
        {
            Log?.LogWarning(message, TAG, args);
        }
        catch (Exception)
        {
        }
    }

    public static void Dispose()
    {
        try
        {
            LoggerFactory?.Dispose();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// The async sink calls StartMonitoring and StopMonitoring. The field is volatile because
    /// FlushLogs reads it from another thread.
    /// </summary>
    private sealed class AsyncSinkMonitor : IAsyncLogEventSinkMonitor
    {
        private volatile IAsyncLogEventSinkInspector? _inspector;

        public IAsyncLogEventSinkInspector? Inspector => _inspector;

        public void StartMonitoring(IAsyncLogEventSinkInspector inspector) => _inspector = inspector;

        public void StopMonitoring(IAsyncLogEventSinkInspector inspector) => _inspector = null;
    }
}
