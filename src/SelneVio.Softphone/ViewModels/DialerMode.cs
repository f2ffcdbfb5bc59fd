/*
 * Enumerates four dialer states: idle, in a call, adding a call, and transferring.
 */
using SelneVio;

namespace SelneVio.Softphone.ViewModels;

public enum DialerMode
{
    Idle,
    InCall,
    AddCall,
    Transfer
}
