using Xunit;

namespace Nail.WinUI.Tests;

public class ContactTests : Engine
{
    [Fact]
    public void Contacts_are_added_found_by_a_query_and_grouped()
    {
        var bob = MailCore.ContactAdd(new ContactRecord { DisplayName = "Bob Stone", Emails = [new ContactEmail("bob@example.org")] });
        MailCore.ContactAdd(new ContactRecord { GivenName = "Carl", Organisation = "Stonehenge Ltd" });
        MailCore.ContactAdd(new ContactRecord { DisplayName = "Dora", Emails = [new ContactEmail("dora@example.org")] });

        var found = MailCore.ContactList("stone", 1, 0);
        Assert.Equal(2, found.Total);
        Assert.Equal("Bob Stone", found.Contacts.Single().Who);

        var group = MailCore.ContactGroupAdd(new ContactGroupRecord("Friends") { Members = [bob.Id] });
        Assert.Equal("1 person", MailCore.ContactGroupList().Single().Count);
        Assert.Equal([group.Id], MailCore.ContactGet(bob.Id).Groups);

        // Taken out of the group by its own record, then deleted.
        MailCore.ContactUpdate(MailCore.ContactGet(bob.Id) with { Groups = [] });
        Assert.Empty(MailCore.ContactGroupList().Single().Members);
        Assert.True(MailCore.ContactDelete(bob.Id));
        Assert.Null(MailCore.ContactGet(bob.Id));
    }

    [Fact]
    public void The_sender_of_an_imported_message_is_added_once()
    {
        var account = Mailbox.Account("ann@example.org");
        Mailbox.Import(account.Id, "INBOX", Mailbox.Message("Hi", from: "Bob Stone <bob@example.org>", to: "ann@example.org, carl@example.org"));

        Assert.Equal("Bob Stone added to your contacts.", MailCore.ContactAddFromMessage(account.Id, "INBOX", 1, "sender").Describe());
        // Everyone on it: Bob is known, Carl is new, and the account's own address is left out.
        var all = MailCore.ContactAddFromMessage(account.Id, "INBOX", 1, "all");
        Assert.Equal(["carl@example.org"], all.Added.Select(contact => contact.PrimaryEmail));
        Assert.Equal("Bob Stone", all.Existing.Single().Who);
    }

    [Fact]
    public void A_CardDAV_address_book_is_added_listed_and_its_sync_says_the_server_is_unreachable()
    {
        var book = MailCore.CarddavAdd("https://dav.example.org/ann/", "ann", "password", "secret", null).Single();
        Assert.Equal("Never synced", MailCore.CarddavList().Single().State);
        // The dialog offers what an add answers as what was found there: only that address's book.
        var team = Assert.Single(MailCore.CarddavAdd("https://dav.example.org/team/", "ann", "password", "secret", null));
        Assert.Equal("https://dav.example.org/team/", team.Url);

        var report = MailCore.CarddavSync(book.Id);
        Assert.Equal("That address book could not be reached — no server answers at https://dav.example.org/ann/ from here. "
            + "Nail will try again on the next sync; nothing has been lost.", report.Describe());
        Assert.True(MailCore.CarddavList().Single(entry => entry.Id == book.Id).HasTrouble);

        // Removed, it takes the contacts that came down with it; one made here stays.
        MailCore.ContactAdd(new ContactRecord { DisplayName = "Dora", Source = Book.Carddav, CollectionId = book.Id });
        MailCore.ContactAdd(new ContactRecord { DisplayName = "Eve", CollectionId = book.Id });
        MailCore.CarddavRemove(book.Id);
        Assert.Equal([team.Id], MailCore.CarddavList().Select(entry => entry.Id));
        Assert.Equal(["Eve"], MailCore.ContactList("", 0, 0).Contacts.Select(contact => contact.Who));
        Assert.Equal("invalid", Assert.Throws<MailCoreException>(() => MailCore.CarddavSync(book.Id)).Kind);
    }

    [Fact]
    public void Deleting_what_is_already_gone_answers_false()
    {
        var account = Mailbox.Account("ann@example.org");
        // The contacts and rules dialogs read false as already gone, which is what was asked for.
        Assert.False(MailCore.ContactDelete("contact-9"));
        Assert.False(MailCore.ContactGroupDelete("group-9"));
        Assert.False(MailCore.RuleRemove(account.Id, "rule-9"));
    }
}
