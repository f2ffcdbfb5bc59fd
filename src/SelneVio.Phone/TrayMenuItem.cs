namespace SelneVio.Softphone.WinUI;

/// <summary>A command shown in the tray menu.</summary>
public sealed record TrayMenuItem(string Text, Action Invoke, bool IsChecked = false, bool IsEnabled = true, bool IsDefault = false);
