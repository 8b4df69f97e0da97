using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;

namespace Nail.WinUI;

/// <summary>Whether the signature under the message is still the one the editor put there.</summary>
internal enum SignatureState { Ours, Edited, Missing }

/// <summary>
/// The formatted-text surface of <see cref="ComposeWindow"/>: a WebView2 showing one page whose
/// body can be written in, and which runs the document's own editing commands.
///
/// The page tells of every edit, of the formatting at the caret and of a file dropped on it. What
/// it holds is read back only when asked for (<see cref="FlushAsync"/>), so typing does not send
/// the whole message across on every key.
/// </summary>
internal sealed class ComposeEditor
{
    private static readonly JsonSerializerOptions Wire = new(JsonSerializerDefaults.Web);

    private EditorState shown;
    private string markup = string.Empty;

    internal WebView2 View { get; } = new() { DefaultBackgroundColor = Microsoft.UI.Colors.White };

    /// <summary>True once the page is up; false for good when there is no WebView2 runtime.</summary>
    internal bool Ready { get; private set; }

    /// <summary>The body as of the last flush, without the signature while it is ours.</summary>
    internal string Html { get; private set; } = string.Empty;

    /// <summary>The body's words as of the last flush, without the signature while it is ours.</summary>
    internal string Text { get; private set; } = string.Empty;

    internal SignatureState Signature { get; private set; } = SignatureState.Missing;

    internal event Action Changed;
    internal event Action<EditorState> StateChanged;
    internal event Action<DroppedFile> Dropped;

    /// <summary>Starts the browser and opens the page. False when the runtime is missing.</summary>
    internal async Task<bool> StartAsync()
    {
        try
        {
            await View.EnsureCoreWebView2Async();
        }
        catch (Exception)
        {
            return false;
        }

        var web = View.CoreWebView2;
        web.Settings.AreDevToolsEnabled = false;
        web.Settings.AreHostObjectsAllowed = false;
        web.WebMessageReceived += Heard;
        // Once the page is up, nothing navigates away from it: not a link, not a file let go
        // outside the body.
        web.NavigationStarting += (_, args) => args.Cancel = Ready;
        web.NewWindowRequested += (_, args) => args.Handled = true;

        var loaded = new TaskCompletionSource();
        web.NavigationCompleted += (_, _) => loaded.TrySetResult();
        web.NavigateToString(Page);
        await loaded.Task;
        Ready = true;
        return true;
    }

    /// <summary>Replaces the body. The signature is put back by <see cref="SwapSignature"/>.</summary>
    internal void Load(string html) => Script("load(" + JsonSerializer.Serialize(html ?? string.Empty) + ")");

    /// <summary>One of the document's editing commands, e.g. "bold" or ("formatBlock", "h1").</summary>
    internal void Run(string command, string value = null) =>
        Script("run(" + JsonSerializer.Serialize(command) + "," + JsonSerializer.Serialize(value) + ")");

    /// <summary>Puts the block at the caret in a quote, or takes it out of one.</summary>
    internal void Quote() => Script("quote()");

    /// <summary>Links the selection, or writes the label (the address when there is none) as a link.</summary>
    internal void Link(string url, string label) =>
        Script("link(" + JsonSerializer.Serialize(url) + "," + JsonSerializer.Serialize(label) + ")");

    internal void Unlink() => Run("unlink");

    internal void InsertImage(string src) => Run("insertImage", src);

    internal void Focus()
    {
        View.Focus(FocusState.Programmatic);
        Script("document.body.focus()");
    }

    /// <summary>
    /// Puts this signature under the message in place of the one there, unless the one there was
    /// changed by hand: that stays as written. An empty signature takes ours away.
    /// </summary>
    internal void SwapSignature(string html) => Script("swap(" + JsonSerializer.Serialize(html ?? string.Empty) + ")");

    /// <summary>Reads the page's body into <see cref="Html"/>, <see cref="Text"/> and <see cref="Signature"/>.</summary>
    internal async Task FlushAsync()
    {
        if (!Ready)
            return;
        var read = JsonSerializer.Deserialize<Flushed>(await View.CoreWebView2.ExecuteScriptAsync("flush()"), Wire);
        Html = read.Html;
        Text = read.Text;
        markup = read.Markup;
        Signature = Enum.Parse<SignatureState>(read.Signature);
    }

    /// <summary>The body as it stands, signature and all: what the HTML source view shows.</summary>
    internal async Task<string> MarkupAsync()
    {
        await FlushAsync();
        return markup;
    }

    private void Script(string script)
    {
        if (Ready)
            _ = View.CoreWebView2.ExecuteScriptAsync(script);
    }

    private void Heard(CoreWebView2 sender, CoreWebView2WebMessageReceivedEventArgs args)
    {
        var said = JsonSerializer.Deserialize<Said>(args.WebMessageAsJson, Wire);
        if (said.Signature is { } signature)
            Signature = Enum.Parse<SignatureState>(signature);
        if (said.Changed)
            Changed?.Invoke();
        // Only a state that differs from the last one is passed on.
        if (said.State is { } state && state != shown)
        {
            shown = state;
            StateChanged?.Invoke(state);
        }
        if (said.File is { } file)
            Dropped?.Invoke(file);
    }

    private sealed record Said(bool Changed, string Signature, EditorState? State, DroppedFile? File);

    private sealed record Flushed(string Html, string Text, string Markup, string Signature);

    // The page: a body to write in and the few functions the editor calls. The signature sits in
    // its own block, as ComposeWindow's SignatureMarkup writes it, above a quoted message if
    // there is one.
    private const string Page = """
        <!doctype html><html><head><meta charset="utf-8">
        <style>
          :root { color-scheme: light; }
          html { height: 100%; }
          body { font: 15px "Segoe UI Variable Text", "Segoe UI", system-ui, sans-serif; margin: 0; padding: 12px 16px;
                 min-height: 100%; box-sizing: border-box; outline: none; overflow-wrap: break-word; }
          img { max-width: 100%; }
          blockquote { margin: 0 0 0 8px; padding-left: 12px; border-left: 3px solid rgba(128,128,128,.4); }
        </style>
        <script>
          let ours = null;
          const tell = message => chrome.webview.postMessage(message);
          const sig = () => document.querySelector('div.nail-signature');
          const signature = () => { const s = sig(); return !s ? 'Missing' : s.innerHTML == ours ? 'Ours' : 'Edited'; };
          const at = selector => { const n = getSelection().anchorNode; return !!(n && (n.nodeType == 1 ? n : n.parentElement).closest(selector)); };
          function load(html) { document.body.innerHTML = html; ours = null; }
          function run(command, value) { document.execCommand(command, false, value); }
          function quote() { document.execCommand(at('blockquote') ? 'outdent' : 'formatBlock', false, 'blockquote'); }
          function link(url, label) {
            const a = document.createElement('a');
            a.href = url;
            a.textContent = label || getSelection().toString() || url;
            document.execCommand('insertHTML', false, a.outerHTML);
          }
          function swap(html) {
            const made = document.createElement('div'), s = sig();
            made.className = 'nail-signature';
            made.innerHTML = '--&nbsp;<br>' + html;
            if (s && s.innerHTML != ours && s.innerHTML != made.innerHTML) return tell({ signature: 'Edited' });
            s?.remove();
            ours = html ? made.innerHTML : null;
            if (html) document.body.insertBefore(made, document.querySelector('body > blockquote'));
            tell({ signature: signature() });
          }
          function flush() {
            const s = sig(), own = s && s.innerHTML == ours, all = document.body.innerHTML;
            const text = (own ? document.body.innerText.replace(s.innerText, '') : document.body.innerText).replace(/\n{3,}/g, '\n\n');
            const blank = !text.trim() && !document.body.querySelector('img');
            return { html: blank ? '' : own ? all.replace(s.outerHTML, '') : all, text: text, markup: all, signature: signature() };
          }
          document.addEventListener('input', () => tell({ changed: true, signature: signature() }));
          document.addEventListener('selectionchange', () => {
            const on = command => document.queryCommandState(command);
            tell({ state: { bold: on('bold'), italic: on('italic'), underline: on('underline'), strike: on('strikeThrough'),
              ordered: on('insertOrderedList'), unordered: on('insertUnorderedList'), quoted: at('blockquote'), linked: at('a'),
              block: document.queryCommandValue('formatBlock') } });
          });
          document.addEventListener('dragover', e => e.preventDefault());
          document.addEventListener('drop', e => {
            if (!e.dataTransfer.files.length) return;
            e.preventDefault();
            for (const f of e.dataTransfer.files) {
              const reader = new FileReader();
              reader.onload = () => tell({ file: { filename: f.name, mimeType: f.type || 'application/octet-stream', dataBase64: reader.result.split(',')[1] } });
              reader.readAsDataURL(f);
            }
          });
        </script></head><body contenteditable="true" spellcheck="true"></body></html>
        """;
}
