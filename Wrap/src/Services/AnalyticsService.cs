/*
 * Implements IAnalyticsService with three LogEvent overloads, each of which has an empty body.
 */
namespace Wrap.Services;

public class AnalyticsService : IAnalyticsService
{
	public void LogEvent(string eventId, string action, string message)
	{
	}

	public void LogEvent(string eventId)
	{
	}

	public void LogEvent(string eventId, IDictionary<string, string>? parameters)
	{
	}

}
