/*
 * Holds the sidebar's state: the folders expanded in the tree, unified folders, saved searches,
 * the search scope, each account's mailboxes, and the time of the last cloud sync attempt.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using MenuItem = Microsoft.UI.Xaml.Controls.MenuFlyoutItem;
using WinUiIcons = Microsoft.UI.Xaml.Controls.IconElement;

namespace Nail.WinUI;

public sealed partial class MainWindow
{
    /// <summary>
    /// Ordinal comparison, so keys that differ only in letter case are kept apart.
    /// </summary>
    readonly HashSet<string> expandedFolders = new(StringComparer.Ordinal);
    List<UnifiedFolder> unifiedFolders = [];
    List<SavedSearch> savedSearches = [];
    string searchScope = Find.ThisFolder;
    readonly Dictionary<string, List<FolderRecord>> mailboxesByAccount = new(StringComparer.Ordinal);
    /// <summary>
    /// MinValue lets the first CloudSyncQuietlyAsync call pass its one-minute throttle.
    /// </summary>
    DateTimeOffset lastCloudSync = DateTimeOffset.MinValue;
}
