using System;
using System.Collections.Generic;

namespace Nail.WinUI;

/// <summary>
/// Turns the folders the server reported, each carrying its own path and delimiter, into the
/// nested tree the sidebar draws.
/// </summary>
/// <remarks>
/// Kept free of WinUI on purpose, so the nesting can be exercised without a running application.
///
/// A path branches at every occurrence of the delimiter the server reports for that folder.
/// Widths and indents are left to the views.
/// </remarks>
internal static class FolderTree
{
    /// <summary>
    /// Arranges the mailboxes into a tree. A path that only exists because a deeper one was built
    /// beneath it becomes a node of its own and takes the folder later, should one arrive for it.
    /// </summary>
    internal static List<Node> Build(IEnumerable<FolderRecord> folders)
    {
        // Paths are compared with ordinal rules, so names differing only in case become separate
        // nodes.
        var roots = new List<Node>();
        var byPath = new Dictionary<string, Node>(StringComparer.Ordinal);

        foreach (var folder in folders)
        {
            Node? parent = null;
            // Titles here are path components. A folder's own Name replaces its title only once
            // Becomes runs.
            foreach (var (path, title) in Steps(folder, keepLeafName: false))
            {
                // An existing node is reused, so a parent reached first through a deeper child is
                // never created twice.
                if (!byPath.TryGetValue(path, out var node))
                {
                    node = new Node(path, title);
                    byPath[path] = node;
                    (parent?.Children ?? roots).Add(node);
                }

                parent = node;
            }

            // Steps always yields at least one step, so this is the node for the folder's own
            // path. A second folder with the same path replaces the first one.
            parent?.Becomes(folder);
        }

        // Siblings keep the order in which they first appeared. Nothing is sorted here.
        return roots;
    }

    /// <summary>Whether a node or any of its descendants is the folder at this path.</summary>
    internal static bool Holds(Node node, string path)
    {
        // Checks this node first, then its children depth-first, stopping at the first match.
        if (node.Path == path)
        { return true; }

        foreach (var child in node.Children)
        {
            if (Holds(child, path))
            { return true; }
        }

        return false;
    }

    /// <summary>
    /// What a mailbox is called. JMAP's registered names leave the hierarchy to the delimiter, so
    /// the full path is spelled out rather than the bare last component.
    /// </summary>
    internal static string Label(FolderRecord mailbox)
    {
        var steps = Steps(mailbox, keepLeafName: true);
        // A flat name, or one with no delimiter, uses the server's Name unchanged.
        if (steps.Count < 2)
        { return mailbox.Name; }

        var parts = new List<string>(steps.Count);
        foreach (var step in steps)
        { parts.Add(step.Title); }

        // Example: the path "Work.Projects" with delimiter "." and Name "Projects" reads "Work /
        // Projects".
        return string.Join(" / ", parts);
    }

    /// <summary>Where a mailbox sits: every component above it left to right, and itself last.</summary>
    private static List<(string Path, string Title)> Steps(FolderRecord mailbox, bool keepLeafName)
    {
        var path = mailbox.Path;
        var steps = new List<(string Path, string Title)>();
        var delimiter = mailbox.Delimiter;

        // Without a delimiter, the whole path is a single top-level step.
        if (string.IsNullOrEmpty(delimiter))
        {
            steps.Add((path, mailbox.Name));
            return steps;
        }

        var start = 0;
        while (true)
        {
            var cut = path.IndexOf(delimiter, start, StringComparison.Ordinal);
            if (cut < 0)
            { break; }

            var title = path[start..cut];
            // Empty components, from a leading or doubled delimiter, add no step. The leaf is
            // still always added.
            if (title.Length > 0)
            { steps.Add((path[..cut], title)); }

            start = cut + delimiter.Length;
        }

        // Example: "Work/Projects/Old" gives "Work", "Work/Projects" and the full path, titled
        // "Work", "Projects" and "Old".
        steps.Add((path, keepLeafName ? mailbox.Name : path[start..]));
        return steps;
    }

    /// <summary>
    /// One folder in the drawn tree, or a bough that only exists to carry others until a folder
    /// arrives for its path.
    /// </summary>
    internal sealed class Node
    {
        internal Node(string path, string name)
        {
            Path = path;
            Name = name;
        }

        /// <summary>The full mailbox name as the server sees it.</summary>
        internal string Path { get; }

        internal string Name { get; private set; }

        /// <summary>
        /// Stays null for a node that only exists to hold deeper folders.
        /// </summary>
        internal FolderRecord? Folder { get; private set; }

        internal List<Node> Children { get; } = [];

        /// <summary>Takes the mailbox once the server has reported one for this path.</summary>
        internal void Becomes(FolderRecord mailbox)
        {
            Folder = mailbox;
            Name = mailbox.Name;
        }
    }

    /// <summary>One step down the tree, identified by its path.</summary>
    internal sealed record Level(string Path);
}
