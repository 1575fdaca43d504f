using Artemis.Shared.Data;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Wrap.Services;

/// <summary>The signed-in person; the menu binds to User.Name and User.Email.</summary>
public class PersonService : ObservableObject, IAuthPerson
{
    private User? _user;
    private CredentialsTokenBase? _userCredentials;

    public User? User { get => _user; private set => SetProperty(ref _user, value); }

    public CredentialsTokenBase? UserCredentials { get => _userCredentials; private set => SetProperty(ref _userCredentials, value); }

    /// <summary>A signed-in person may use every part of the menu.</summary>
    public PersonSettings PersonSettings => new() { PermissionMktPaperSelect = IsPersonLogin };

    public bool IsPersonLoaded => User != null;

    /// <summary>An active user is set (an offline sign-in may have no token).</summary>
    public bool IsPersonLogin => User?.Active == true;

    public void SetUser(User user, CredentialsTokenBase? userCredentials)
    {
        User = user;
        UserCredentials = userCredentials;
        OnPropertyChanged(nameof(IsPersonLogin));
    }

    public void ClearUser()
    {
        User = null;
        UserCredentials = null;
        OnPropertyChanged(nameof(IsPersonLogin));
    }
}
