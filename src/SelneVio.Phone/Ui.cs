using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using SelneVio.Softphone.ViewModels;

namespace SelneVio.Softphone.WinUI;

/// <summary>The small functions and brushes that the controls' x:Bind expressions call.</summary>
public static class Ui
{
    /// <summary>Green: answering or placing a call.</summary>
    public static Brush AnswerBrush { get; } = new SolidColorBrush(ColorHelper.FromArgb(255, 16, 124, 16));

    /// <summary>Red: declining or ending a call, recording, a missed call.</summary>
    public static Brush DeclineBrush { get; } = new SolidColorBrush(ColorHelper.FromArgb(255, 196, 43, 28));

    private static Brush PendingBrush { get; } = new SolidColorBrush(ColorHelper.FromArgb(255, 202, 80, 16));
    private static Brush IdleBrush { get; } = new SolidColorBrush(ColorHelper.FromArgb(255, 138, 138, 138));

    /// <summary>Shown only when there is text to show.</summary>
    public static Visibility VisibleWhenText(string? text) => Visible(!string.IsNullOrWhiteSpace(text));

    /// <summary>Shown only when both conditions hold.</summary>
    public static Visibility VisibleWhenBoth(bool first, bool second) => Visible(first && second);

    /// <summary>Shown when the first condition holds, unless the second one does too.</summary>
    public static Visibility VisibleUnless(bool condition, bool unless) => Visible(condition && !unless);

    /// <summary>Hidden while the condition holds: the opposite of binding the flag itself.</summary>
    public static Visibility Collapsed(bool condition) => Visible(!condition);

    /// <summary>The main call button is red while it hangs up, green otherwise.</summary>
    public static Brush PrimaryBrush(bool isHangUp) => isHangUp ? DeclineBrush : AnswerBrush;

    /// <summary>The icon of what the main call button does.</summary>
    public static string ActionGlyph(PrimaryAction action) => Glyph(action switch
    {
        PrimaryAction.HangUp => Symbol.HangUp,
        PrimaryAction.Redial => Symbol.Refresh,
        PrimaryAction.Transfer => Symbol.Forward,
        PrimaryAction.Resume => Symbol.Play,
        _ => Symbol.Phone,
    });

    /// <summary>Signal bars for a call's 0–4 quality reading; nothing while there is no reading (-1).</summary>
    public static string QualityGlyph(int bars) =>
        bars is >= 0 and <= 4 ? Glyph(Symbol.ZeroBars + bars) : "";

    /// <summary>Green when registered, orange while registering, red when it failed, grey otherwise.</summary>
    public static Brush RegistrationBrush(RegistrationState state) => state switch
    {
        RegistrationState.Registered => AnswerBrush,
        RegistrationState.Registering => PendingBrush,
        RegistrationState.Failed => DeclineBrush,
        _ => IdleBrush,
    };

    /// <summary>The text, or the fallback when the text is blank.</summary>
    public static string Or(string? text, string fallback) => string.IsNullOrWhiteSpace(text) ? fallback : text;

    /// <summary>The icon of a history row: missed, incoming ("In") or outgoing.</summary>
    public static string HistoryGlyph(string direction, bool isMissed) =>
        Glyph(isMissed ? Symbol.HangUp : direction == "In" ? Symbol.Back : Symbol.Forward);

    /// <summary>
    /// Red for a missed call; otherwise the application theme's ordinary text brush, so the row reads
    /// like any other text.
    /// </summary>
    public static Brush MissedBrush(bool isMissed) =>
        isMissed ? DeclineBrush : (Brush)Application.Current.Resources["TextFillColorPrimaryBrush"];

    private static Visibility Visible(bool visible) => visible ? Visibility.Visible : Visibility.Collapsed;

    // Symbol values are the code points of the icon font that FontIcon uses.
    private static string Glyph(Symbol symbol) => char.ConvertFromUtf32((int)symbol);
}
