/*
 * Holds one account's registration for binding: the constructor copies id, label and user@domain
 * from the settings, and the internal setters notify listeners through Set; a reported change of
 * State also raises IsRegistered, which is derived from it.
 */
using Microsoft.Extensions.DependencyInjection;

namespace SelneVio.Softphone;

public sealed class AccountStatus : ObservableObject
{
    private RegistrationState _state = RegistrationState.Unregistered;
    private string _stateText = "Not registered";

    internal AccountStatus(AccountSettings account)
    {
        Id = account.Id;
        Label = account.DisplayLabel;
        Uri = account.Username + "@" + account.Domain;
    }

    public string Id { get; }
    public string Label { get; }
    public string Uri { get; }

    public RegistrationState State
    {
        get => _state;
        internal set { if (Set(ref _state, value)) Raise(nameof(IsRegistered)); }
    }

    public bool IsRegistered => State == RegistrationState.Registered;

    public string StateText
    {
        get => _stateText;
        internal set => Set(ref _stateText, value);
    }
}
