namespace Wrap.Helpers;

/// <summary>Mail through the system's mail program (a mailto: address).</summary>
public static class Email
{
    /// <summary>Opens a new message to the recipients with the subject and body; false when no mail program takes it.</summary>
    public static async Task<bool> SendEmail(string subject, string body, List<string> to)
    {
        try
        {
            var address = string.Join(",", to.Where(a => !string.IsNullOrWhiteSpace(a)).Select(Uri.EscapeDataString));
            var uri = new Uri($"mailto:{address}?subject={Uri.EscapeDataString(subject ?? string.Empty)}&body={Uri.EscapeDataString(body ?? string.Empty)}");
            return await Launcher.Default.OpenAsync(uri);
        }
        catch (Exception ex)
        {
            LogTools.LogWarning(nameof(Email), $"SendEmail: {ex.Message}");
            return false;
        }
    }
}
