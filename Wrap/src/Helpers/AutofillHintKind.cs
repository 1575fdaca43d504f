namespace Wrap.Helpers;

/// <summary>Autofill hint of a view (AutofillHints.Hint).</summary>
public enum AutofillHintKind
{
    None,
}
