namespace SelneVio.Softphone.WinUI;

/// <summary>Carries a phone number or SIP address selected from the UI.</summary>
public sealed class NumberEventArgs(string number) : EventArgs
{
    /// <summary>Gets the selected number or SIP address.</summary>
    public string Number { get; } = number;
}
