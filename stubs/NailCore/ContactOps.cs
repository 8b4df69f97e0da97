// The stand-in for the mail engine nail_core: the contact ops, contact groups, CardDAV address
// books and saved searches.
//
// Store layout:
//   contacts: [ContactRecord fields]          (groups is worked out from the groups' members)
//   contact_groups: [ContactGroupRecord fields]
//   carddav: [CardDavCollection fields + "secret"]  (the secret is never returned)
//   saved_searches: [SavedSearch fields]
using System.Text.Json.Nodes;

namespace NailCore;

public static partial class Engine
{
    static void ContactOps(Dictionary<string, Func<Call, JsonNode?>> ops)
    {
        ops["contact_list"] = call =>
        {
            var query = call.Text("query")?.Trim() ?? "";
            var found = Contacts(call.Store).Where(contact => Says(contact, query))
                .OrderBy(contact => NameOf(contact), StringComparer.OrdinalIgnoreCase).ToList();
            var page = found.Skip((int)(call.Number("offset") ?? 0)).Take(call.Number("limit") is > 0 and var limit ? (int)limit : found.Count);
            return new JsonObject { ["total"] = found.Count, ["contacts"] = new JsonArray([.. page.Select(contact => ContactOut(call.Store, contact))]) };
        };
        ops["contact_get"] = call =>
            Contacts(call.Store).FirstOrDefault(contact => (string?)contact["id"] == call.Need("id")) is { } contact ? ContactOut(call.Store, contact) : null;
        ops["contact_add"] = call => ContactOut(call.Store, AddContact(call.Store, call.Object("contact") ?? throw new Fail("invalid", "The request has no contact.")));
        ops["contact_update"] = call =>
        {
            var wanted = call.Object("contact") ?? throw new Fail("invalid", "The request has no contact.");
            var list = call.Store.Array("contacts");
            var id = (string?)wanted["id"] ?? "";
            list[list.IndexOf(ById(list, id, "contact"))] = Stamped(wanted, id);
            Join(call.Store, id, wanted);
            call.Store.Save();
            return ContactOut(call.Store, ById(list, id, "contact"));
        };
        ops["contact_delete"] = call =>
        {
            var list = call.Store.Array("contacts");
            // False: it is already gone, which is what was asked for.
            if (WithId(list, call.Need("id")) is not { } contact) return false;
            list.Remove(contact);
            foreach (var group in Groups(call.Store)) Remove((JsonArray)group["members"]!, call.Need("id"));
            call.Store.Save();
            return true;
        };
        ops["contact_add_from_message"] = call =>
        {
            var account = AccountOf(call);
            var message = MessageOf(call);
            var people = new JsonArray { new JsonObject { ["email"] = message["sender_email"]?.DeepClone(), ["name"] = message["sender"]?.DeepClone() } };
            if (call.Text("which") == "all")
                foreach (var person in ((JsonArray)message["to"]!).Concat((JsonArray)message["cc"]!)) people.Add(person!.DeepClone());
            JsonArray added = [], existing = [];
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { (string)account["email"]! };
            foreach (var person in people.OfType<JsonObject>())
            {
                var email = (string?)person["email"] ?? "";
                if (email == "" || !seen.Add(email)) continue;
                var name = (string?)person["name"] is { Length: > 0 } named && named != email ? named : null;
                if (Contacts(call.Store).FirstOrDefault(contact => Emails(contact).Contains(email, StringComparer.OrdinalIgnoreCase)) is { } known)
                    existing.Add(ContactOut(call.Store, known));
                else
                    added.Add(ContactOut(call.Store, AddContact(call.Store, new JsonObject
                    {
                        ["display_name"] = name,
                        ["emails"] = new JsonArray { new JsonObject { ["address"] = email, ["primary"] = true } },
                        ["collection_id"] = call.Text("collection_id"),
                    })));
            }
            return new JsonObject { ["added"] = added, ["existing"] = existing };
        };

        ops["contact_group_list"] = call => new JsonArray([.. Groups(call.Store).Select(group => group.DeepClone())]);
        ops["contact_group_add"] = call =>
        {
            var group = Stamped(call.Object("group") ?? throw new Fail("invalid", "The request has no group."), call.Store.NewId("group-"));
            call.Store.Array("contact_groups").Add(group);
            call.Store.Save();
            return group.DeepClone();
        };
        ops["contact_group_update"] = call =>
        {
            var wanted = call.Object("group") ?? throw new Fail("invalid", "The request has no group.");
            var list = call.Store.Array("contact_groups");
            var id = (string?)wanted["id"] ?? "";
            var group = list[list.IndexOf(ById(list, id, "contact group"))] = Stamped(wanted, id);
            call.Store.Save();
            return group.DeepClone();
        };
        ops["contact_group_delete"] = call => Drop(call, "contact_groups");

        ops["carddav_add"] = call =>
        {
            var book = new JsonObject
            {
                ["id"] = call.Store.NewId("book-"),
                ["url"] = call.Need("url"),
                ["account_id"] = call.Text("account_id"),
                ["username"] = call.Text("username") ?? "",
                ["auth"] = call.Text("auth") ?? "password",
                ["display_name"] = "",
                ["read_only"] = call.Flag("read_only") ?? false,
                ["sync_token"] = "",
                ["last_sync"] = 0,
                ["secret"] = call.Text("secret"),
            };
            call.Store.Array("carddav").Add(book);
            call.Store.Save();
            // What was found at that address: the one book the stand-in keeps for it.
            return new JsonArray(AccountOut(book));
        };
        ops["carddav_list"] = call => Books(call.Store);
        ops["carddav_remove"] = call =>
        {
            // The contacts that came down with the book go with it; those made here stay.
            var id = call.Need("id");
            var contacts = call.Store.Array("contacts");
            foreach (var contact in Contacts(call.Store).Where(contact => (string?)contact["source"] == "carddav" && (string?)contact["collection_id"] == id).ToList())
            {
                contacts.Remove(contact);
                foreach (var group in Groups(call.Store)) Remove((JsonArray)group["members"]!, (string)contact["id"]!);
            }
            Drop(call, "carddav");
            return null;
        };
        ops["carddav_sync"] = call =>
        {
            var book = ById(call.Store.Array("carddav"), call.Need("id"), "address book");
            // Said inside a sentence (Book.DescribeSync, CardDavCollection.State), so no capital and no full stop.
            var error = $"no server answers at {book["url"]} from here";
            book["last_error"] = error;
            call.Store.Save();
            return new JsonObject
            {
                ["collection_id"] = book["id"]?.DeepClone(),
                ["display_name"] = book["display_name"]?.DeepClone(),
                ["added"] = 0, ["updated"] = 0, ["removed"] = 0, ["pushed"] = 0, ["deleted"] = 0,
                ["read_only"] = book["read_only"]?.DeepClone(),
                ["incremental"] = false,
                ["error"] = error,
            };
        };

        ops["search_save"] = call =>
        {
            var search = (JsonObject)(call.Object("search") ?? throw new Fail("invalid", "The request has no search.")).DeepClone();
            var list = call.Store.Array("saved_searches");
            if ((string?)search["id"] is { Length: > 0 } id) Remove(list, id);
            else search["id"] = call.Store.NewId("search-");
            if (((long?)search["created_at"] ?? 0) == 0) search["created_at"] = Call.Now;
            list.Add(search);
            call.Store.Save();
            return search.DeepClone();
        };
        ops["search_list"] = call => call.Store.Array("saved_searches").DeepClone();
        ops["search_delete"] = call => Drop(call, "saved_searches");
    }

    static IEnumerable<JsonObject> Contacts(Store store) => store.Array("contacts").OfType<JsonObject>();

    static IEnumerable<JsonObject> Groups(Store store) => store.Array("contact_groups").OfType<JsonObject>();

    static IEnumerable<string> Emails(JsonObject contact) =>
        (contact["emails"] as JsonArray ?? []).Select(email => (string?)email?["address"] ?? "");

    static string NameOf(JsonObject contact) =>
        (string?)contact["display_name"] is { Length: > 0 } name ? name : $"{contact["given_name"]} {contact["family_name"]}".Trim() is { Length: > 0 } whole ? whole : Emails(contact).FirstOrDefault() ?? "";

    /// <summary>Whether the query is in the contact's names, organisation, addresses or numbers.</summary>
    static bool Says(JsonObject contact, string query) =>
        new[] { NameOf(contact), (string?)contact["given_name"], (string?)contact["family_name"], (string?)contact["organisation"] }
            .Concat(Emails(contact)).Concat((contact["phones"] as JsonArray ?? []).Select(phone => (string?)phone?["number"]))
            .Any(text => text?.Contains(query, StringComparison.OrdinalIgnoreCase) == true);

    /// <summary>The entry of a list with that id, or null.</summary>
    static JsonObject? WithId(JsonArray list, string id) => list.OfType<JsonObject>().FirstOrDefault(entry => (string?)entry["id"] == id);

    /// <summary>The entry of a list with that id, or invalid naming it.</summary>
    static JsonObject ById(JsonArray list, string id, string what) => WithId(list, id) ?? throw new Fail("invalid", $"There is no {what} {id}.");

    static void Remove(JsonArray list, string id)
    {
        foreach (var entry in list.Where(entry => (string?)(entry is JsonObject ? entry["id"] : entry) == id).ToList()) list.Remove(entry);
    }

    /// <summary>Removes the entry the request names by id from a stored list: true, or false when
    /// it is already gone.</summary>
    static JsonNode Drop(Call call, string list)
    {
        if (WithId(call.Store.Array(list), call.Need("id")) is not { } entry) return false;
        call.Store.Array(list).Remove(entry);
        call.Store.Save();
        return true;
    }

    /// <summary>A copy of the record under the id, changed now.</summary>
    static JsonObject Stamped(JsonObject record, string id)
    {
        var copy = (JsonObject)record.DeepClone();
        copy["id"] = id;
        copy["updated_at"] = Call.Now;
        return copy;
    }

    static JsonObject AddContact(Store store, JsonObject wanted)
    {
        var contact = Stamped(wanted, store.NewId("contact-"));
        contact["source"] ??= "local";
        store.Array("contacts").Add(contact);
        Join(store, (string)contact["id"]!, wanted);
        store.Save();
        return contact;
    }

    /// <summary>Makes the contact a member of the groups its record names, and of no other.</summary>
    static void Join(Store store, string id, JsonObject contact)
    {
        var wanted = (contact["groups"] as JsonArray ?? []).Select(group => (string?)group).ToHashSet();
        foreach (var group in Groups(store))
        {
            var members = group["members"] as JsonArray ?? (JsonArray)(group["members"] = new JsonArray());
            Remove(members, id);
            if (wanted.Contains((string?)group["id"])) members.Add((JsonNode)id);
        }
    }

    /// <summary>The contact as ContactRecord, with the groups it is a member of.</summary>
    static JsonObject ContactOut(Store store, JsonObject contact)
    {
        var copy = (JsonObject)contact.DeepClone();
        copy["groups"] = new JsonArray([.. Groups(store).Where(group => (group["members"] as JsonArray ?? []).Any(member => (string?)member == (string?)contact["id"]))
            .Select(group => (JsonNode)(string)group["id"]!)]);
        return copy;
    }

    /// <summary>The address books as CardDavCollections, without their secrets.</summary>
    static JsonArray Books(Store store) => new([.. store.Array("carddav").OfType<JsonObject>().Select(book => (JsonNode)AccountOut(book))]);
}
