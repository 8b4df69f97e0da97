using System.Collections.Generic;
using Microsoft.UI.Xaml;

namespace Nail.WinUI;

public sealed partial class MainWindow : Window
{
    // A move that can be undone: the account, the folders the messages
    // went between, and the messages themselves.
    private sealed record UndoStep(
        string AccountId, string From, string To, List<string> MessageIds);

    // A queued send: the account, its outbox id and the draft it came from.
    private sealed record SendStep(string AccountId, long Id, string DraftId);
}
