/*
 * Checks FriendBook in a temporary folder unique to each test instance, which Dispose deletes.
 * Normalize and ValidName are tested as pure rules. Refresh is driven through one ordered sequence
 * on a single book, so each assertion depends on the state the earlier calls left. Refresh returns
 * an empty string on success or a message, and it writes Friends.txt with the own code first, then
 * one code, tab, nickname line per friend.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

public class FriendBookTests : IDisposable
{
    // Eleven 'A's check to 'A'; 'B' and ten 'A's fold to 1, which checks to 'B'.
    const string Plain = "RW-AAAA-AAAA-AAAA", Other = "RW-BAAA-AAAA-AAAB";
    readonly string folder = Path.Combine(Path.GetTempPath(), "friends-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
    }

    [Fact]
    public void NormalizeAcceptsOnlyWellFormedCodes()
    {
        // Lowercase, and spaces in place of dashes, are rewritten into the dashed uppercase form.
        Assert.Equal(Plain, FriendBook.Normalize("rw aaaa-aaaa-aaaa"));
        // Separators may be missing or misplaced: RWB-AAA regroups into RW-BAAA.
        Assert.Equal(Other, FriendBook.Normalize(" RWB-AAA AAAA AAAB"));
        // The last character must match the check rule: B plus ten A's needs B, so A fails.
        Assert.Null(FriendBook.Normalize("RW-BAAA-AAAA-AAAA"));
        Assert.Null(FriendBook.Normalize("RX-AAAA-AAAA-AAAA"));
        Assert.Null(FriendBook.Normalize("RW-AAAA-AAAA-AAA"));
        Assert.Null(FriendBook.Normalize("RW-AAAA-AAAA-AAAAA"));
        Assert.Null(FriendBook.Normalize("RW-OAAA-AAAA-AAAA"));
        Assert.Null(FriendBook.Normalize(Plain + "\n"));
    }

    [Fact]
    public void ValidNameTakesShortNamesInAnyScript()
    {
        Assert.True(FriendBook.ValidName("Elían O'Neil-Smith Jr."));
        Assert.True(FriendBook.ValidName("小明"));
        Assert.True(FriendBook.ValidName("محمد"));
        Assert.True(FriendBook.ValidName(new string('x', 24)));
        Assert.False(FriendBook.ValidName(new string('x', 25)));
        Assert.False(FriendBook.ValidName("Sage!"));
        // Tab is the field separator in Friends.txt and is refused in names.
        Assert.False(FriendBook.ValidName("Orin\tRW"));
    }

    [Fact]
    public void RefreshKeepsTheOwnCodeAndTheRulesOfTheList()
    {
        var book = new FriendBook(folder);
        // A first run whose change is refused still saves its new own code.
        Assert.Equal("This friend has already been removed.", book.Refresh(Plain, null));
        string created = book.Mine;
        // A call with no arguments returns success without replacing the stored own code.
        Assert.Equal("", book.Refresh());
        Assert.Equal(created, book.Mine);
        Assert.Equal(book.Mine, FriendBook.Normalize(book.Mine));
        var reader = new FriendBook(folder);
        Assert.Equal("", reader.Refresh());
        Assert.Equal(book.Mine, reader.Mine);

        // The own code is recognised even without dashes, so the comparison is made after
        // normalising.
        Assert.Equal("That is your own code. Ask your friend for theirs.", book.Refresh(book.Mine.Replace("-", ""), "Me"));
        Assert.Equal("Check the friend code and try again.", book.Refresh("RW-BAAA-AAAA-AAAA", "Orin"));
        Assert.Equal("Choose a nickname first.", book.Refresh(Plain, "  "));
        Assert.Equal("Choose a nickname first.", book.Refresh(Plain, "Sage!"));
        Assert.Equal("", book.Refresh("rw aaaa aaaa aaaa", " Sage "));
        // Duplicates are detected by code alone; the different nickname does not matter.
        Assert.Equal("This friend is already on your list.", book.Refresh(Plain, "Again"));
        Assert.Equal("", book.Refresh(Other, "Orin"));
        // Other is listed before Plain although it was added later, so Entries is not in adding
        // order.
        Assert.Equal(new[] { Other, Plain }, book.Entries.Select(entry => entry.Key));

        // A null nickname removes the friend; removing again gives the already-removed message.
        Assert.Equal("", book.Refresh(Plain, null));
        Assert.Equal("This friend has already been removed.", book.Refresh(Plain, null));
        // The file ends holding only the own code line and the remaining friend.
        Assert.Equal(new[] { book.Mine, Other + "\tOrin" }, File.ReadAllLines(Path.Combine(folder, "Friends.txt")));
    }

    [Fact]
    public void RefreshLeavesAnUnreadableOrBusyListAlone()
    {
        Directory.CreateDirectory(folder);
        string list = Path.Combine(folder, "Friends.txt");
        // The cases are an empty file, an own code failing its check, a friend equal to the own
        // code, a blank nickname, and a third tab field.
        foreach (string damaged in new[] { "", "RW-BAAA-AAAA-AAAA\n", Plain + "\n" + Plain + "\tMe\n",
            Plain + "\n" + Other + "\t \n", Plain + "\n" + Other + "\tOrin\textra\n" })
        {
            File.WriteAllText(list, damaged);
            var book = new FriendBook(folder);
            Assert.Equal("Friends.txt is unreadable. The original file was kept.", book.Refresh(Other, "Orin"));
            Assert.Null(book.Mine);
            Assert.Empty(book.Entries);
            Assert.Equal(damaged, File.ReadAllText(list));
        }

        File.WriteAllText(list, Plain + "\n");
        // An exclusive handle on Friends.txt.lock makes Refresh give up with the busy message.
        using (File.Open(list + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            Assert.Equal("Could not access your friends list. Please try again.", new FriendBook(folder).Refresh());
    }
}
