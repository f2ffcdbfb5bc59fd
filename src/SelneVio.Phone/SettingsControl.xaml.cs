/*
 * A WinUI settings control that holds a PhoneViewModel and a Windows-integration flag as
 * dependency properties. It passes account selection and codec reorder clicks to the view model's
 * Settings, and raises an event when phone links are requested.
 */
using System;
using SelneVio.Softphone.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace SelneVio.Softphone.WinUI;

public sealed partial class SettingsControl : UserControl
{
	/// <summary>
	/// The change callback runs Bindings.Update so compiled bindings re-read the newly assigned
	/// model. The default is null.
	/// </summary>
	public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(
		nameof(ViewModel), typeof(SelneVio.Softphone.ViewModels.PhoneViewModel),
		typeof(SettingsControl), new PropertyMetadata(null, (d, _) => ((SettingsControl)d).Bindings.Update()));

	public static readonly DependencyProperty ShowWindowsIntegrationProperty = DependencyProperty.Register(
		nameof(ShowWindowsIntegration), typeof(bool), typeof(SettingsControl),
		new PropertyMetadata(false));

	public SettingsControl()
	{
		InitializeComponent();
	}

	public SelneVio.Softphone.ViewModels.PhoneViewModel ViewModel
	{
		get => (SelneVio.Softphone.ViewModels.PhoneViewModel)GetValue(ViewModelProperty);
		set => SetValue(ViewModelProperty, value);
	}

	public bool ShowWindowsIntegration
	{
		get => (bool)GetValue(ShowWindowsIntegrationProperty);
		set => SetValue(ShowWindowsIntegrationProperty, value);
	}

	/// <summary>
	/// Only raised. Handling is left to whoever subscribes.
	/// </summary>
	public event EventHandler PhoneLinksRequested;

	private void OnPhoneLinksClick(object sender, RoutedEventArgs e)
	{
		PhoneLinksRequested?.Invoke(this, EventArgs.Empty);
	}

	private void OnAccountSelectionChanged(object sender, SelectionChangedEventArgs e)
	{
		// A cleared selection or a non-AccountEditor item is ignored, so SelectedAccount keeps its
		// previous value.
		if (sender is ListView list && list.SelectedItem is AccountEditor account)
		{
			// This relies on ViewModel already being set when the selection changes.
			ViewModel.Settings.SelectedAccount = account;
		}
	}

	private void OnCodecUpClick(object sender, RoutedEventArgs e)
	{
		// Each reorder button carries its CodecChoice in Tag. A button without one does nothing.
		if (sender is FrameworkElement fe && fe.Tag is CodecChoice choice)
		{
			ViewModel.Settings.MoveCodecUpCommand.Execute(choice);
		}
	}

	private void OnCodecDownClick(object sender, RoutedEventArgs e)
	{
		if (sender is FrameworkElement fe && fe.Tag is CodecChoice choice)
		{
			ViewModel.Settings.MoveCodecDownCommand.Execute(choice);
		}
	}
}
