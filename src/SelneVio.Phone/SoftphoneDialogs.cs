/*
 * Shows WinUI content dialogs for adding, editing and deleting contacts, and passes confirmed
 * actions to the PhoneViewModel. The view model performs the save or delete and receives errors
 * through ReportError. Each dialog takes the owner's XamlRoot and theme, so the owner must already
 * be attached to a XAML root. Call checks the view model's command before running it and reports a
 * failure instead of throwing.
 */
using SelneVio.Softphone.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace SelneVio.Softphone.WinUI;

/// <summary>Implements softphone dialogs and message actions.</summary>
public static class SoftphoneDialogs
{
    /// <summary>Adds or edits a contact.</summary>
    public static async Task<bool> EditContactAsync(FrameworkElement owner, PhoneViewModel viewModel, Contact? original, Contact draft)
    {
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentNullException.ThrowIfNull(viewModel);
        var nameBox = new TextBox { Header = "Name", Text = draft.Name };
        var numberBox = new TextBox { Header = "Number or SIP URI", Text = draft.Number };
        var dialog = new ContentDialog { XamlRoot = owner.XamlRoot, RequestedTheme = owner.ActualTheme, Title = original is null ? "New contact" : "Edit contact", Content = new StackPanel { Spacing = 12, MinWidth = 320, Children = { nameBox, numberBox } }, PrimaryButtonText = "Save", CloseButtonText = "Cancel", DefaultButton = ContentDialogButton.Primary };
        dialog.PrimaryButtonClick += (_, args) =>
        {
            // Cancelling the primary click keeps the dialog open while either field is blank or
            // whitespace, so Save never closes with an empty name or number.
            if (string.IsNullOrWhiteSpace(nameBox.Text) || string.IsNullOrWhiteSpace(numberBox.Text)) { args.Cancel = true; }
        };
        // Any result other than Save returns false without touching the view model.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) { return false; }
        // The contact is rebuilt from the text boxes rather than taken from the draft. Only I/O,
        // access and argument failures are reported and turned into false; other exceptions reach
        // the caller.
        try { await viewModel.SaveContactAsync(original, new Contact(nameBox.Text, numberBox.Text)); return true; } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { viewModel.ReportError(ex); return false; }
    }

    /// <summary>Asks for confirmation before deleting one contact.</summary>
    public static async Task DeleteContactAsync(FrameworkElement owner, PhoneViewModel viewModel, Contact contact)
    {
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentNullException.ThrowIfNull(contact);
        // The default button is Close, so pressing Enter cancels instead of deleting.
        var dialog = new ContentDialog { XamlRoot = owner.XamlRoot, RequestedTheme = owner.ActualTheme, Title = "Delete contact?", Content = contact.Name + " (" + contact.Number + ") will be removed from your contacts.", PrimaryButtonText = "Delete", CloseButtonText = "Cancel", DefaultButton = ContentDialogButton.Close };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) { return; }
        // Unlike the save path, this catch does not handle ArgumentException.
        try { await viewModel.DeleteContactAsync(contact); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { viewModel.ReportError(ex); }
    }

    /// <summary>Starts an outgoing call through the view model.</summary>
    public static bool Call(PhoneViewModel viewModel, string number)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        // When the command cannot run, the error is reported and false is returned, so callers can
        // skip any follow-up UI.
        if (!viewModel.CallNumberCommand.CanExecute(number)) { viewModel.ReportError(new InvalidOperationException("Connect before calling.")); return false; }
        viewModel.CallNumberCommand.Execute(number);
        return true;
    }
}
