/*
 * Shows a modal dialog that asks for a passphrase twice and whether to include credentials, checks
 * the input, and runs the profile export on a background thread while the dialog stays open. The
 * primary-button handler takes a deferral so the dialog waits for the export. A validation failure
 * or an exception cancels the close and shows its message in the error bar. The report is kept in
 * a local and returned once the dialog closes, or null if none was produced.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Nail.WinUI;

sealed class ProfileExportDialog
{
	private readonly PasswordBox passphrase = new() { Header = "Passphrase", PlaceholderText = "Used to encrypt the file" };
	private readonly PasswordBox again = new() { Header = "Passphrase again", PlaceholderText = "The same one" };
	private readonly CheckBox secrets = new() { Content = "Include passwords and sign-in tokens", IsChecked = false };
	private readonly InfoBar warning = new()
	{
		Severity = InfoBarSeverity.Warning, Title = "The file will contain your passwords",
		Message = "Every account's password or sign-in token goes into the file. Anyone who has both " +
			"the file and the passphrase can read that mail. Keep it somewhere safe, and delete it once " +
			"the other computer has it.",
		IsClosable = false, IsOpen = false
	};
	private readonly InfoBar problem = new() { Severity = InfoBarSeverity.Error, Title = "Could not export this profile", IsClosable = false, IsOpen = false, Margin = new(0, 4, 0, 0) };
	private readonly ProgressBar working = new() { IsIndeterminate = true, Visibility = Visibility.Collapsed, Margin = new(0, 4, 0, 0) };

	internal async Task<ProfileExportReport> ShowAsync(XamlRoot xamlRoot)
	{
		// Toggling the checkbox opens or closes the warning bar, so the warning shows exactly
		// while credentials are selected.
		secrets.Checked += (_, _) => warning.IsOpen = true;
		secrets.Unchecked += (_, _) => warning.IsOpen = false;

		var dialog = new ContentDialog
		{
			XamlRoot = xamlRoot, RequestedTheme = Chrome.ThemeOf(xamlRoot),
			Title = "Export this profile", Content = Form(), PrimaryButtonText = "Export",
			CloseButtonText = "Cancel", DefaultButton = ContentDialogButton.Primary
		};
		// Stays null if the user cancels or no export attempt succeeds, so callers get null in
		// those cases.
		ProfileExportReport exported = null;

		dialog.PrimaryButtonClick += async (current, args) =>
		{
			// The deferral keeps the dialog open until the awaited export finishes. The finally
			// block completes it on every path, including the early return after a failed check.
			var deferral = args.GetDeferral();
			try
			{
				string chosen = passphrase.Password, repeated = again.Password;
				bool withSecrets = secrets.IsChecked == true;
				string missing = Missing(chosen, repeated, withSecrets);
				// Setting Cancel keeps the dialog open so the user can correct the input.
				if (missing != null) { args.Cancel = true; Show(missing); return; }

				// Disabling the button stops a second export from starting while this one runs.
				current.IsPrimaryButtonEnabled = false;
				Busy(true);
				// Task.Run moves the export off the UI thread so the progress bar keeps animating.
				exported = await Task.Run(() => MailCore.ProfileExport(chosen, withSecrets));
			}
			catch (Exception e)
			{ args.Cancel = true; exported = null; Show(ProfileWords.Explain(e)); }
			finally { Busy(false); current.IsPrimaryButtonEnabled = true; deferral.Complete(); }
		};

		await dialog.ShowAsync();
		return exported;
	}

	private UIElement Form()
	{
		var sense = new TextBlock
		{
			Text = "One file with every account on this PC and all of your preferences, " +
				"encrypted with a passphrase you choose. There is no way to open it without that " +
				"passphrase — not even here.",
			TextWrapping = TextWrapping.Wrap
		};
		sense.Opacity = 0.75;

		var field = new StackPanel { Spacing = 12, Width = 460 };
		field.Children.Add(sense);
		field.Children.Add(passphrase);
		field.Children.Add(again);
		field.Children.Add(secrets);

		var argument = new TextBlock
		{
			Text = "Left off, the file carries the accounts and their servers but no passwords: each " +
				"account is signed in to again on the other computer.",
			TextWrapping = TextWrapping.Wrap, Style = Application.Current.Resources["CaptionTextBlockStyle"] as Style
		};
		argument.Opacity = 0.7;
		field.Children.Add(argument);
		field.Children.Add(warning);

		var footing = new StackPanel { Spacing = 4 };
		footing.Children.Add(working);
		footing.Children.Add(problem);
		// Row 0 takes the remaining space for the scrolling form. Row 1 sizes to the progress and
		// error bars, so they stay visible below the scroll area.
		var body = new Grid();
		body.RowDefinitions.Add(new() { Height = new GridLength(1, GridUnitType.Star) });
		body.RowDefinitions.Add(new() { Height = GridLength.Auto });
		var scroll = new ScrollViewer { Content = field, MaxHeight = 460 };
		ProfileWords.Place(body, scroll, 0);
		ProfileWords.Place(body, footing, 1);
		return body;
	}

	/// <summary>
	/// Returns the first problem found, or null when the input is acceptable. It checks for an
	/// empty passphrase, then a mismatch, and checks length only when secrets are included. For
	/// example, "abc" entered twice passes without secrets. With secrets it fails when
	/// Letters("abc") is below MinSecretPassphrase.
	/// </summary>
	private static string Missing(string chosen, string repeated, bool withSecrets)
	{
		if (chosen.Length == 0)
			return "Choose a passphrase. A profile export is always encrypted, and there is no " +
				"unencrypted one to fall back on.";
		if (chosen != repeated) return "The two passphrases are not the same.";
		if (withSecrets && ProfileWords.Letters(chosen) < MailCore.MinSecretPassphrase)
			return "A file carrying passwords needs a passphrase of at least " +
				"8 characters. The file is offline, so every " +
				"guess an attacker makes at it is free.";
		return null;
	}

	private void Busy(bool busy)
	{
		working.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
		// Starting work hides any earlier error, so a stale message doesn't sit beside the
		// progress bar.
		if (busy) problem.IsOpen = false;
	}

	private void Show(string message) { problem.Message = message; problem.IsOpen = true; }
}
