namespace SelneVio.Softphone.ViewModels;

/// <summary>One call in the history list, formatted for display.</summary>
public sealed record HistoryItem(
    string Party, string Direction, string When, string Outcome,
    string Duration, string Redial, bool IsMissed);
