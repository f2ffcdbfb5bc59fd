using System;
using Windows.System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using SelneVio.Softphone.ViewModels;

namespace SelneVio.Softphone.WinUI;

/// <summary>
/// A composite dialer widget. It holds the dial box, the keypad, the incoming-call banner,
/// the in-call controls, speaker and microphone settings, the account picker and the
/// registration status.
/// </summary>
/// <remarks>
/// The layout lives in the accompanying XAML. This file holds what only code can do:
/// building the keypad, keyboard digit entry, placing the call on Enter, and enabling the
/// video call button.
/// </remarks>
public sealed partial class DialerControl : UserControl
{
    /// <summary>The shared softphone view-model this panel is bound to.</summary>
    public PhoneViewModel? ViewModel
    {
        get => (PhoneViewModel?)GetValue(ViewModelProperty);
        set => SetValue(ViewModelProperty, value);
    }

    public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(
        nameof(ViewModel), typeof(PhoneViewModel), typeof(DialerControl),
        new PropertyMetadata(null, (d, e) => ((DialerControl)d).OnViewModelChanged(
            e.OldValue as PhoneViewModel, e.NewValue as PhoneViewModel)));

    /// <summary>
    /// Whether video calls are available. The video call button beside the dial box is shown
    /// only while this is set and the dial box is visible.
    /// </summary>
    public bool IsVideoCallAvailable
    {
        get => (bool)GetValue(IsVideoCallAvailableProperty);
        set => SetValue(IsVideoCallAvailableProperty, value);
    }

    public static readonly DependencyProperty IsVideoCallAvailableProperty =
        DependencyProperty.Register(nameof(IsVideoCallAvailable), typeof(bool), typeof(DialerControl),
            new PropertyMetadata(false));

    /// <summary>
    /// Raised when the user clicks the video call button on the dial box.
    /// The host page is responsible for launching the video call.
    /// </summary>
    public event EventHandler? VideoCallRequested;

    private void OnVideoCallClick(object sender, RoutedEventArgs e)
    {
        VideoCallRequested?.Invoke(this, EventArgs.Empty);
    }

    private void OnViewModelChanged(PhoneViewModel? previous, PhoneViewModel? current)
    {
        // Detach from the old view-model's command first, so a replaced view-model no longer
        // updates this control's video call button.
        if (previous is not null) previous.PrimaryCommand.CanExecuteChanged -= OnPrimaryCanExecuteChanged;
        if (current is not null) current.PrimaryCommand.CanExecuteChanged += OnPrimaryCanExecuteChanged;
        // x:Bind paths hang off ViewModel, so they are refreshed when the whole view-model is
        // replaced.
        Bindings.Update();
        // Brings the video call button's enabled state in line with the new view-model now,
        // without waiting for its command to raise CanExecuteChanged. With no view-model the
        // button is disabled.
        OnPrimaryCanExecuteChanged(null, EventArgs.Empty);
    }

    // Video call button enabled only while the primary action starts a call and can run.
    private void OnPrimaryCanExecuteChanged(object? sender, EventArgs e)
    {
        var vm = ViewModel;
        VideoCallButton.IsEnabled = vm is not null
            && (vm.PrimaryAction == PrimaryAction.Call
                || vm.PrimaryAction == PrimaryAction.Redial)
            && vm.PrimaryCommand.CanExecute(null);
    }

    public DialerControl()
    {
        // InitializeComponent must run first, because BuildKeypad uses the Keypad grid and the
        // style resource it creates.
        InitializeComponent();
        BuildKeypad();
    }

    /// <summary>
    /// Focuses the number box so the keyboard works straight away.
    /// </summary>
    public void FocusDialBox() => DialBox.Focus(FocusState.Programmatic);

    /// <summary>
    /// Passes a digit-shaped key press to the view-model, even while the keypad is hidden.
    /// Presses are left alone while a text- or number-entry control has the keyboard.
    /// </summary>
    public void HandleKeyDown(KeyRoutedEventArgs e)
    {
        ArgumentNullException.ThrowIfNull(e);
        // A key that another handler already took is left alone, so one press never sends two
        // digits.
        if (e.Handled || ViewModel == null) return;

        // OriginalSource is the element that received the key. Text-entry controls insert the
        // character themselves, so a digit typed in the dial box is not also sent through the
        // view-model.
        if (e.OriginalSource is TextBox or PasswordBox or NumberBox) return;

        // Handled is set only when the view-model accepts the digit, so rejected keys still reach
        // other handlers.
        if (KeyDigit(e.Key) is { } digit && ViewModel.TrySendKeyboardDigit(digit))
            e.Handled = true;
    }

    /// <summary>Maps a key code to its DTMF digit (0-9, '*', '#'), or <c>null</c> for anything else.</summary>
    public static char? KeyDigit(VirtualKey key)
    {
        // The key code alone cannot tell '3' from '#', so Shift is read from the current thread's
        // keyboard state.
        bool shift = Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Shift)
            .HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);

        // Numpad (no shifted aliases): VK_NUMPAD0..9, VK_MULTIPLY = '*'.
        if (key >= VirtualKey.NumberPad0 && key <= VirtualKey.NumberPad9)
            return (char)('0' + (key - VirtualKey.NumberPad0));
        // The numpad '*' key has its own code. The numpad has no '#' key.
        if (key == VirtualKey.Multiply)
            return '*';

        // Top row. Shift+3 → '#', Shift+8 → '*'; other shifted digits are not DTMF keys.
        if (key < VirtualKey.Number0 || key > VirtualKey.Number9)
            return null;
        // Unshifted top-row keys map by offset, for example Number7 gives '0' + 7 = '7'.
        if (!shift)
            return (char)('0' + (key - VirtualKey.Number0));

        // Other shifted digits return null, so Shift+1 sends nothing.
        return key switch
        {
            VirtualKey.Number3 => '#',
            VirtualKey.Number8 => '*',
            _ => null,
        };
    }


    private void BuildKeypad()
    {
        // 4 rows, 3 columns; keys: 1-9, *, 0, #
        var digits = new[] { "1", "2", "3", "4", "5", "6", "7", "8", "9", "*", "0", "#" };
        // This array runs in step with digits, entry for entry. An empty entry adds no letter line
        // under that key.
        var sub = new[] { "", "ABC", "DEF", "GHI", "JKL", "MNO", "PQRS", "TUV", "WXYZ", "", "+", "" };

        for (int i = 0; i < 4; i++)
            Keypad.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        for (int i = 0; i < 3; i++)
            Keypad.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // Throws if the resource is missing from the XAML.
        var style = (Style)Resources["DialerKeypadButton"];

        for (int i = 0; i < digits.Length; i++)
        {
            string key = digits[i];
            var stack = new StackPanel { Spacing = -2 };  // negative gap to tuck the letter close under the digit
            stack.Children.Add(new TextBlock
            {
                Text = key,
                FontSize = 22,
                HorizontalAlignment = HorizontalAlignment.Center,
            });
            if (sub[i].Length > 0)
                stack.Children.Add(new TextBlock
                {
                    Text = sub[i],
                    FontSize = 9,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Opacity = 0.6,
                });

            var btn = new Button { Content = stack, Style = style };
            // The key is copied to a local for each pass, so each button sends its own key.
            // ViewModel is read at click time, so a view-model set later still receives keypad
            // presses.
            btn.Click += (_, _) => ViewModel?.DigitCommand.ExecuteAsync(key);
            AutomationProperties.SetName(btn, "Key " + key);
            // Index to cell, for example i = 10 ('0') gives row 10 / 3 = 3 and column 10 % 3 = 1.
            Grid.SetRow(btn, i / 3);
            Grid.SetColumn(btn, i % 3);
            Keypad.Children.Add(btn);
        }
    }

    // Enter in the number box places the call — the same action as the primary button.
    private async void OnDialKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key != VirtualKey.Enter || ViewModel is null) return;
        // Enter is consumed even when the command can't run, so it does not reach other handlers.
        e.Handled = true;
        if (ViewModel.PrimaryCommand.CanExecute(null))
            await ViewModel.PrimaryCommand.ExecuteAsync(null);
    }

    // The picked account becomes the one outgoing calls are placed from.
    private void OnOutboundAccountChanged(object sender, SelectionChangedEventArgs e)
    {
        // A null selection, such as while the account list is being replaced, leaves the outbound
        // account unchanged.
        if (sender is ComboBox combo && combo.SelectedItem is AccountStatus account && ViewModel is not null)
            ViewModel.OutboundAccount = account;
    }
}
