/*
 * Code-behind for a call-history list whose row buttons carry a phone number in their Tag. Click
 * handlers read that number and then place a call, redial it, or open a contact editor. Placing a
 * call or redialing also raises an event so the host can react.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using SelneVio.Softphone.ViewModels;

namespace SelneVio.Softphone.WinUI;

/// <summary>Call history list with per-row redial and save-as-contact.</summary>
public sealed partial class HistoryControl : UserControl
{
    /// <summary>
    /// Setting a new view model calls Bindings.Update so x:Bind expressions re-evaluate against it.
    /// </summary>
    public static readonly DependencyProperty ViewModelProperty =
        DependencyProperty.Register(nameof(ViewModel), typeof(PhoneViewModel), typeof(HistoryControl),
            new PropertyMetadata(null, (d, _) => ((HistoryControl)d).Bindings.Update()));

    public PhoneViewModel? ViewModel
    {
        get => (PhoneViewModel?)GetValue(ViewModelProperty);
        set => SetValue(ViewModelProperty, value);
    }

    public event EventHandler<NumberEventArgs>? CallPlaced;
    public event EventHandler<NumberEventArgs>? NumberChosen;

    public HistoryControl() => InitializeComponent();

    private void OnHistoryCallClick(object sender, RoutedEventArgs e)
    {
        // Senders without a string Tag are ignored, and CallPlaced fires only when
        // SoftphoneDialogs.Call reports true.
        if (sender is FrameworkElement { Tag: string number } &&
            SoftphoneDialogs.Call(ViewModel, number))
        {
            CallPlaced?.Invoke(this, new NumberEventArgs(number));
        }
    }

    private void OnRedialClick(object sender, RoutedEventArgs e)
    {
        if (!(sender is FrameworkElement { Tag: string number })) return;
        // ViewModel must already be set, since the null-forgiving operator performs no check.
        ViewModel!.RedialCommand.Execute(number);
        NumberChosen?.Invoke(this, new NumberEventArgs(number));
    }

    private async void OnSaveHistoryContactClick(object sender, RoutedEventArgs e)
    {
        if (!(sender is FrameworkElement { Tag: string number }))
            return;
        string party = PhoneCall.FriendlyParty(number);
        // An unknown number yields an empty name, so the editor opens prefilled with only the
        // friendly party.
        string name = ViewModel!.ContactName(number) ?? "";
        await SoftphoneDialogs.EditContactAsync(this, ViewModel, null, new Contact(name, party));
    }
}
