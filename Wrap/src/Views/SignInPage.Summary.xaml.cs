namespace Wrap.Views;

/// <summary>
/// Represents a page for user authentication, allowing users to sign in to the application.
/// </summary>
public partial class SignInPage : BaseContentPage
{
}
