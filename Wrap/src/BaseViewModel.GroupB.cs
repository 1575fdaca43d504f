namespace Wrap;

public abstract partial class BaseViewModel
{
    /// <summary>A message for the label named by the key, hidden again after the timeout.</summary>
    public void OnDisplayMessage(string key, string message, TimeSpan timeout)
        => OnDisplayMessage(key, message, keyfocus: null, timeout: timeout);
}
