// The stand-in for the mail engine nail_core: mail_import, the way mail enters the store from a
// file. The upload flag changes nothing here: the store is the only server.
using System.Text.Json.Nodes;
using MimeKit;

namespace NailCore;

public static partial class Engine
{
    static void ImportOps(Dictionary<string, Func<Call, JsonNode?>> ops)
    {
        ops["mail_import"] = call =>
        {
            var id = (string)AccountOf(call)["id"]!;
            var folder = call.Need("folder");
            var mail = MailIn(call.Store, id, folder);
            var messages = Messages(call.Need("format"), call.Need("path"));
            var offset = (int)Math.Clamp(call.Number("offset") ?? 0, 0, messages.Count);
            var limit = (int)Math.Min(call.Number("limit") is > 0 and long most ? most : long.MaxValue, messages.Count - offset);
            int imported = 0, skipped = 0;
            var problems = new JsonArray();
            for (var index = offset; index < offset + limit; index++)
            {
                MimeMessage mime;
                try { mime = messages[index].Read(); }
                catch (Exception error) { problems.Add(new JsonObject { ["index"] = index, ["error"] = error.Message }); continue; }
                var messageId = mime.MessageId is { Length: > 0 } given ? "<" + given + ">" : null;
                if (messageId is not null && mail.Any(message => (string?)message!["message_id"] == messageId)) skipped++;
                else
                {
                    var flags = messages[index].Flags;
                    var filed = File(call.Store, id, folder, mime, flags.Contains('S'));
                    filed["starred"] = flags.Contains('F');
                    filed["answered"] = flags.Contains('R');
                    imported++;
                }
            }
            call.Store.Save();
            return new JsonObject
            {
                ["read"] = limit, ["imported"] = imported, ["skipped"] = skipped, ["problems"] = problems,
                ["next_offset"] = offset + limit, ["total"] = messages.Count, ["done"] = offset + limit >= messages.Count,
            };
        };
    }

    /// <summary>The messages of the file, in its order, each parsed when it is read, with the flags
    /// a maildir file's name ends with (":2,FRS": F flagged, R answered, S seen; "" elsewhere).</summary>
    static List<(Func<MimeMessage> Read, string Flags)> Messages(string format, string path)
    {
        if (format == "maildir")
        {
            if (!Directory.Exists(path)) throw new Fail("invalid", $"There is no maildir {path}.");
            return [.. new[] { "cur", "new" }.Select(part => Path.Combine(path, part)).Where(Directory.Exists)
                .SelectMany(part => Directory.GetFiles(part).Order(StringComparer.Ordinal))
                .Select(file => ((Func<MimeMessage>)(() => MimeMessage.Load(file)), Path.GetFileName(file).Split(":2,") is [_, var flags] ? flags : ""))];
        }
        if (!System.IO.File.Exists(path)) throw new Fail("invalid", $"There is no file {path}.");
        if (format == "eml") return [(() => MimeMessage.Load(path), "")];
        if (format != "mbox") throw new Fail("invalid", $"The mail engine does not import {format}.");
        var messages = new List<(Func<MimeMessage>, string)>();
        using var stream = System.IO.File.OpenRead(path);
        var parser = new MimeParser(stream, MimeFormat.Mbox);
        while (!parser.IsEndOfStream)
        {
            try
            {
                var mime = parser.ParseMessage();
                messages.Add((() => mime, ""));
            }
            catch (FormatException error)
            {
                // The parser cannot find the next message after one it cannot read.
                messages.Add((() => throw error, ""));
                break;
            }
        }
        return messages;
    }
}
