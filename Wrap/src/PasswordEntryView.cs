namespace Wrap;

/// <summary>An entry whose text is hidden, for a password.</summary>
public class PasswordEntryView : Entry
{
    public PasswordEntryView()
    {
        IsPassword = true;
    }
}
