/*
 * Links a PhoneViewModel to this control's compiled bindings and sends contact button clicks to
 * SoftphoneDialogs, reading the contact from the clicked element's Tag; a successful call is then
 * raised through CallPlaced.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using SelneVio.Softphone.ViewModels;

namespace SelneVio.Softphone.WinUI;

public sealed partial class ContactsControl : UserControl
{
    /// <summary>
    /// Setting ViewModel refreshes the generated x:Bind bindings so bound elements read the new
    /// view model.
    /// </summary>
    public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(
        nameof(ViewModel),
        typeof(PhoneViewModel),
        typeof(ContactsControl),
        new PropertyMetadata(null, (d, _) => ((ContactsControl)d).Bindings.Update()));

    public ContactsControl()
    {
        InitializeComponent();
    }

    public PhoneViewModel? ViewModel
    {
        get => (PhoneViewModel?)GetValue(ViewModelProperty);
        set => SetValue(ViewModelProperty, value);
    }

    public event EventHandler<NumberEventArgs>? CallPlaced;

    private async void OnAddContactClick(object sender, RoutedEventArgs e)
    {
        // The new contact starts with an empty name and the current dial text as its number;
        // ViewModel must be set first, or reading DialText throws.
        await SoftphoneDialogs.EditContactAsync(this, ViewModel, null, new Contact("", ViewModel!.DialText));
    }

    private async void OnEditContactClick(object sender, RoutedEventArgs e)
    {
        // Clicks from elements whose Tag is not a Contact are ignored.
        if (sender is FrameworkElement { Tag: Contact contact })
        {
            // The same contact goes in both the existing and initial-value arguments.
            await SoftphoneDialogs.EditContactAsync(this, ViewModel, contact, contact);
        }
    }

    private async void OnDeleteContactClick(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: Contact contact })
        {
            await SoftphoneDialogs.DeleteContactAsync(this, ViewModel, contact);
        }
    }

    private void OnCallContactClick(object sender, RoutedEventArgs e)
    {
        // CallPlaced fires only when SoftphoneDialogs.Call returns true.
        if (sender is FrameworkElement { Tag: Contact contact } && SoftphoneDialogs.Call(ViewModel, contact.Number))
        {
            CallPlaced?.Invoke(this, new NumberEventArgs(contact.Number));
        }
    }
}
