namespace Nail.WinUI;

/// <summary>The words of the update check: where a newer version can be fetched, which
/// package this copy is, and the line that installs the newer one quietly and starts
/// Nail again.</summary>
internal static class UpdateWords
{
    internal const string DownloadPage = "https://download.nail.example/";
    internal const string AutomaticSetting = "device.check_for_updates";
    /// <summary>
    /// CanInstall compares with == against these values, so Package must return these exact
    /// constants.
    /// </summary>
    internal const string Installer = "windows-x64-msi";
    internal const string Portable = "windows-x64-zip";

    /// <summary>The package a person is running: we may only replace our own installer
    /// build (%localappdata%\Programs\Nail), not a portable copy opened from a download
    /// or a stick — that one belongs to whoever put it there.</summary>
    internal static string Package(string executable, string localAppData)
    {
        // Without both paths there is no proof this is the installed copy, so it is treated as
        // portable and left alone.
        if (string.IsNullOrEmpty(executable) || string.IsNullOrEmpty(localAppData))
        {
            return Portable;
        }
        // The trailing separator stops a sibling folder such as Nail2 from passing the prefix
        // test. GetFullPath resolves relative paths and ".." segments first.
        string installed = Path.Combine(localAppData, "Programs", "Nail") + Path.DirectorySeparatorChar;
        return Path.GetFullPath(executable).StartsWith(installed, StringComparison.OrdinalIgnoreCase)
            ? Installer
            : Portable;
    }

    /// <summary>Whether updating in place is us to offer at all: a newer version the
    /// server named a file for, in the one place we may replace ourselves — our own
    /// installer build.</summary>
    internal static bool CanInstall(UpdateOffer offer, string package) =>
        offer.Available && package == Installer && offer.File is not null;

    internal static string Headline(UpdateOffer offer) => "Nail " + offer.Latest + " is available";

    /// <summary>What the dialog says: that an update can be fetched here only where
    /// that is something we are allowed to do, and always where you are going.</summary>
    internal static string Detail(UpdateOffer offer, string package) => CanInstall(offer, package)
        ? $"You are running {offer.Current}. Nail can download the new version " +
          $"({Megabytes(offer.File!.Size)}), install it and start again."
        : "You are running " + offer.Current + ". This copy was not put here by the " +
          $"installer, so the new one has to be fetched by hand.";

    internal static string UpToDate(UpdateOffer offer) =>
        "Nail " + offer.Current + " is the newest version.";

    /// <summary>
    /// Sizes are decimal megabytes with a floor of 1. Math.Round rounds halves to even, so
    /// 2,500,000 gives "2 MB", 3,500,000 gives "4 MB", and 300,000 or 0 gives "1 MB".
    /// </summary>
    internal static string Megabytes(long bytes) => $"{Math.Max(1L, (long)Math.Round(bytes / 1e6))} MB";

    /// <summary>The little shell line that runs the installer quietly and starts the new
    /// Nail afterwards. cmd.exe rather than anything of ours: both must outlive this
    /// process.</summary>
    internal static string InstallCommand(string installer, string executable) =>
        $"/c msiexec /i \"{installer}\" /passive /norestart && start \"\" \"{executable}\"";

    /// <summary>How far apart the looks for a newer version are.</summary>
    internal static readonly TimeSpan Every = TimeSpan.FromHours(24);
}
