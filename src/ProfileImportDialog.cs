using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Nail.WinUI;

/// Opens a profile file with its passphrase, shows what it carries, and brings it in: merged
/// with what is here or in place of it, with its passwords or without.
sealed class ProfileImportDialog
{
	private readonly string payload;
	private readonly string fileName;
	private readonly List<AccountRecord> accounts;
	private readonly PasswordBox passphrase = new() { Header = "Passphrase", PlaceholderText = "The one the file was exported with" };
	private readonly StackPanel manifest = new() { Spacing = 6, Visibility = Visibility.Collapsed };
	private readonly RadioButtons mode = new() { Header = "What happens to the accounts here" };
	private readonly CheckBox secrets = new() { Content = "Restore the passwords and sign-in tokens it carries", IsChecked = true };
	private readonly InfoBar removing = new() { Severity = InfoBarSeverity.Warning, IsClosable = false, IsOpen = false, Title = "Replacing removes accounts" };
	private readonly InfoBar problem = new() { Severity = InfoBarSeverity.Error, Title = "Could not import this profile", IsClosable = false, IsOpen = false, Margin = new(0, 4, 0, 0) };
	private readonly ProgressBar working = new() { IsIndeterminate = true, Visibility = Visibility.Collapsed, Margin = new(0, 4, 0, 0) };

	internal ProfileImportDialog(string payload, string fileName, List<AccountRecord> accounts)
	{
		this.payload = payload;
		this.fileName = fileName;
		this.accounts = accounts;
	}

	/// <summary>What the file carries, once the passphrase has opened it.</summary>
	internal ProfileManifest Manifest { get; private set; }

	/// <summary>Whether the import was asked to restore the file's passwords.</summary>
	internal bool RestoredSecrets { get; private set; }

	/// <summary>The import's report, or null when the dialog was cancelled.</summary>
	internal async Task<ProfileImportReport> ShowAsync(XamlRoot xamlRoot)
	{
		mode.Items.Add(new RadioButton { Content = "Merge: keep them, and add or update what the file carries", Tag = MailCore.MergeImport });
		mode.Items.Add(new RadioButton { Content = "Replace: this PC ends up with only what the file carries", Tag = MailCore.ReplaceImport });
		mode.SelectedIndex = 0;
		mode.SelectionChanged += (_, _) => removing.IsOpen = Mode() == MailCore.ReplaceImport && !string.IsNullOrEmpty(removing.Message);

		var dialog = new ContentDialog
		{
			XamlRoot = xamlRoot, RequestedTheme = Chrome.ThemeOf(xamlRoot),
			Title = "Import a profile", Content = Form(), PrimaryButtonText = "Open",
			CloseButtonText = "Cancel", DefaultButton = ContentDialogButton.Primary
		};
		// Stays null unless an import finishes.
		ProfileImportReport imported = null;

		dialog.PrimaryButtonClick += async (current, args) =>
		{
			// The deferral keeps the dialog open while the engine is awaited; it is completed in
			// the finally on every path. Opening the file only fills the form, so it cancels the
			// close.
			var deferral = args.GetDeferral();
			try
			{
				string typed = passphrase.Password;
				current.IsPrimaryButtonEnabled = false;
				Busy(true);
				if (Manifest is null)
				{
					args.Cancel = true;
					Shown(await Task.Run(() => MailCore.ProfileInspect(payload, typed)));
					current.PrimaryButtonText = "Import";
					return;
				}
				string chosen = Mode();
				bool withSecrets = Manifest.SecretsIncluded && secrets.IsChecked == true;
				imported = await Task.Run(() => MailCore.ProfileImport(payload, typed, chosen, withSecrets));
				RestoredSecrets = withSecrets;
			}
			catch (Exception e)
			{ args.Cancel = true; imported = null; Show(ProfileWords.Explain(e)); }
			finally { Busy(false); current.IsPrimaryButtonEnabled = true; deferral.Complete(); }
		};

		await dialog.ShowAsync();
		return imported;
	}

	private UIElement Form()
	{
		var field = new StackPanel { Spacing = 12, Width = 460 };
		field.Children.Add(new TextBlock { Text = fileName, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
		field.Children.Add(passphrase);
		field.Children.Add(manifest);
		var footing = new StackPanel { Spacing = 4 };
		footing.Children.Add(working);
		footing.Children.Add(problem);
		var body = new Grid();
		body.RowDefinitions.Add(new() { Height = new GridLength(1, GridUnitType.Star) });
		body.RowDefinitions.Add(new() { Height = GridLength.Auto });
		ProfileWords.Place(body, new ScrollViewer { Content = field, MaxHeight = 460 }, 0);
		ProfileWords.Place(body, footing, 1);
		return body;
	}

	/// <summary>The file's accounts and settings, and the choices that go with them.</summary>
	private void Shown(ProfileManifest opened)
	{
		Manifest = opened;
		// The passphrase that opened the file is the one the import sends.
		passphrase.IsEnabled = false;
		manifest.Children.Add(Caption($"Exported {opened.Made}. {ProfileWords.Counted(opened.SettingsKeys.Count, "setting")}."));
		foreach (var entry in opened.Accounts)
			manifest.Children.Add(Caption($"{entry.Display} · {entry.SignsIn}" + (entry.HasSecret ? " · password included" : string.Empty)));
		if (opened.Accounts.Count == 0)
			manifest.Children.Add(Caption("It carries no accounts."));
		manifest.Children.Add(mode);

		// The accounts here that the file does not carry, matched by id or by address as the
		// report matches them, are the ones a replace takes away.
		var going = accounts.Where(mine => !opened.Accounts.Exists(entry => entry.Id == mine.Id
			|| string.Equals(entry.Email, mine.Email, StringComparison.OrdinalIgnoreCase))).Select(mine => mine.Email).ToList();
		removing.Message = going.Count == 0 ? string.Empty
			: string.Join(", ", going) + " and the mail cached for them go from this PC.";
		manifest.Children.Add(removing);

		if (opened.SecretsIncluded)
			manifest.Children.Add(secrets);
		// These need their password entered here afterwards, whatever is chosen.
		if (opened.WithoutSecrets.Count > 0)
			manifest.Children.Add(Caption("No password in the file for "
				+ string.Join(", ", opened.WithoutSecrets.Select(entry => entry.Email))
				+ ". Enter it on this PC, from Settings, once they are here."));
		manifest.Visibility = Visibility.Visible;
	}

	private string Mode() => (mode.SelectedItem as RadioButton)?.Tag as string ?? MailCore.MergeImport;

	private static TextBlock Caption(string text) => new() { Text = text, TextWrapping = TextWrapping.Wrap, Opacity = 0.8 };

	private void Busy(bool busy)
	{
		working.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
		// A new attempt clears the previous error.
		if (busy) problem.IsOpen = false;
	}

	private void Show(string message) { problem.Message = message; problem.IsOpen = true; }
}
