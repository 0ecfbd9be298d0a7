/*
 * Checks the app's own pieces without the backend: the login page built from its XAML,
 * ChatRepository's contacts, messages and settings, ChatViewModel's time separators, and how
 * attachment messages are parsed and labelled. Each repository test works on an empty database in
 * its own temp folder made by NewRepository, which briefly points the static App.DBPath at that
 * folder. Because App.DBPath is shared static state, the assembly attribute turns off parallel
 * test runs, so one test's folder never leaks into another's.
 */
using System;
using System.IO;
using System.Linq;
using quanoZa;
using quanoZa.DB;
using quanoZa.Helpers;
using quanoZa.Models;
using quanoZa.ViewModels;
using Xamarin.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace quanoZa.Tests
{
    // The project's own rules that the jobs rest on, without the backend.
    public class AppTests
    {
        /// <summary>
        /// The repository is built while App.DBPath names a fresh GUID-named folder, and the
        /// finally block puts the old path back even if the constructor throws, so later code sees
        /// App.DBPath as it was.
        /// </summary>
        static ChatRepository NewRepository()
        {
            var folder = Path.Combine(Path.GetTempPath(), "quanoZa-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var saved = App.DBPath;
            App.DBPath = folder;
            try
            {
                return new ChatRepository("chats.db");
            }
            finally
            {
                App.DBPath = saved;
            }
        }

        /// <summary>
        /// All messages fall on one fixed day at 10:minute, so the minute argument alone sets their
        /// time order; the sender is always "Bob".
        /// </summary>
        static Message Msg(string chatId, int id, string text, int minute)
        {
            return new Message { ChatId = chatId, MsgId = id, Text = text, FromUser = "Bob", MsgTime = new DateTime(2026, 1, 1, 10, minute, 0) };
        }

        [Fact]
        public void LoginPageIsBuiltFromItsXamlAndTheFirstSignupTapShowsNameAndEmail()
        {
            var page = new LoginPage();

            Assert.Equal("Login", page.Title);
            // Login starts disabled, and the name field is hidden until signup is tapped.
            Assert.False(page.FindByName<Button>("loginButton").IsEnabled);
            Assert.False(page.FindByName<Entry>("nameEntry").IsVisible);

            page.FindByName<Button>("signupButton").SendClicked();

            Assert.True(page.FindByName<StackLayout>("signupEntry").IsVisible);
            Assert.True(page.FindByName<Entry>("nameEntry").IsVisible);
            Assert.True(page.FindByName<Entry>("emailEntry").IsVisible);
            Assert.True(page.FindByName<Entry>("passwordEntry").IsPassword);
        }

        [Fact]
        public void ContactsComeWithTheirLatestMessageNewestChatFirst()
        {
            var db = NewRepository();
            db.SaveContact(new Contact { ChatId = "bob", Title = "Bob" });
            db.SaveContact(new Contact { ChatId = "group", Title = "Study group", IsGroup = true });
            db.SaveContact(new Contact { ChatId = "empty", Title = "Nobody" });
            db.SaveMessage(Msg("bob", 1, "first", 1));
            db.SaveMessage(Msg("bob", 3, "latest", 3));
            db.SaveMessage(Msg("group", 2, "in group", 5));

            // Three contacts, two with messages: group's newest is at minute 5 and bob's at minute
            // 3, so group comes first, bob second and the contact with no messages last.
            var contacts = db.GetContacts().ToList();

            Assert.Equal(new[] { "group", "bob", "empty" }, contacts.Select(c => c.ChatId));
            // Bob's latest is id 3 ("latest"), even though "first" was saved before it.
            Assert.Equal("latest", contacts[1].LastMsgText);
            Assert.Equal(3, contacts[1].LastMsgID);
            Assert.True(contacts[0].IsGroup);
            // A contact without messages reports LastMsgID 0.
            Assert.Equal(0, contacts[2].LastMsgID);
        }

        [Fact]
        public void SavingAKnownContactRenamesItInsteadOfAddingAnother()
        {
            var db = NewRepository();
            db.SaveContact(new Contact { ChatId = "bob", Title = "Bob" });
            // Same ChatId, new Title: the second save updates the first row.
            db.SaveContact(new Contact { ChatId = "bob", Title = "Bob Brown" });

            Assert.Single(db.GetContacts());
            Assert.Equal("Bob Brown", db.GetContact("bob").Title);
        }

        [Fact]
        public void MessagesLoadTheLatestTwelveAscendingAndOlderOnesBeforeAnId()
        {
            // Twenty bob messages at minutes 1 to 20, plus one in another chat that must not show
            // up.
            var db = NewRepository();
            for (int i = 1; i <= 20; i++)
            {
                db.SaveMessage(Msg("bob", i, "m" + i, i));
            }
            db.SaveMessage(Msg("other", 21, "elsewhere", 21));

            // With no id the newest twelve come back oldest first (9 to 20). With id 9 come the
            // ones below it, newest first; only eight exist, so all eight come back.
            var latest = db.GetMessages("bob").ToList();
            var older = db.GetMessages("bob", 9).ToList();

            Assert.Equal(Enumerable.Range(9, 12), latest.Select(m => m.MsgId));
            Assert.Equal(new[] { 8, 7, 6, 5, 4, 3, 2, 1 }, older.Select(m => m.MsgId));
        }

        [Fact]
        public void AMessageFetchedAgainIsRewrittenNotDuplicated()
        {
            var db = NewRepository();
            // Both calls use chat bob and MsgId 5, so the second replaces the text of the first.
            db.CreateOrRewriteMessage(Msg("bob", 5, "draft", 1));
            db.CreateOrRewriteMessage(Msg("bob", 5, "final", 1));

            Assert.Equal("final", db.GetMessages("bob").Single().Text);

            // Saving an identical message twice with CreateOrUpdateMessage still leaves one row.
            db.CreateOrUpdateMessage(Msg("carol", 6, "same", 1));
            db.CreateOrUpdateMessage(Msg("carol", 6, "same", 1));
            Assert.Equal("same", db.GetMessages("carol").Single().Text);
        }

        [Fact]
        public void TheDefaultSettingsAreAddedOnceBesideOnesThatExist()
        {
            var db = NewRepository();
            // Reading one setting is enough to add the defaults; there must be eight, each name
            // once.
            db.GetSettings("UserDomain");

            var names = db.GetSettingsAll().Select(s => s.Name).ToList();
            Assert.Equal(8, names.Distinct().Count());
            Assert.Equal(8, names.Count);
        }

        [Fact]
        public void ATimeSeparatorComesFirstAndAfterEachGapOfMoreThanTenMinutes()
        {
            var chat = new ChatViewModel(new Chat { UserId = "bob", UserName = "Bob" });
            var start = new DateTime(2026, 1, 1, 10, 0, 0);

            // At 0, +10 and +21 minutes: a gets the leading separator; b is exactly ten minutes
            // on, not more, so none; c is eleven minutes after b, so one. That gives sep, a, b,
            // sep, c.
            chat.AddMessage(new ChatMessage { ID = 1, Message = "a", Time = start });
            chat.AddMessage(new ChatMessage { ID = 2, Message = "b", Time = start.AddMinutes(10) });
            chat.AddMessage(new ChatMessage { ID = 3, Message = "c", Time = start.AddMinutes(21) });

            Assert.Equal(new[] { true, false, false, true, false }, chat.Messages.Select(m => m.IsServiceMsg_Time));
            // Index 1 is message a, which takes its ThreadId from the chat's UserId.
            Assert.Equal("bob", chat.Messages[1].ThreadId);
        }

        [Fact]
        public void OlderMessagesGoAboveWithOneSeparatorOnTop()
        {
            var chat = new ChatViewModel(new Chat { UserId = "bob", UserName = "Bob" });
            var start = new DateTime(2026, 1, 1, 10, 0, 0);
            chat.AddMessage(new ChatMessage { ID = 5, Message = "newest", Time = start });

            // The older batch is given newest first; it lands above in time order, and its
            // one-minute gaps need no separator beyond the one on top.
            chat.InsertMessages(new[] { new ChatMessage { ID = 4, Message = "older", Time = start.AddMinutes(-1) },
                new ChatMessage { ID = 3, Message = "oldest", Time = start.AddMinutes(-2) } });

            Assert.True(chat.Messages[0].IsServiceMsg_Time);
            Assert.Equal(new[] { 3, 4, 5 }, chat.Messages.Where(m => !m.IsServiceMsg_Time).Select(m => m.ID));
            Assert.Single(chat.Messages.Where(m => m.IsServiceMsg_Time));
        }

        [Fact]
        public void AttachmentsParseFromTheirKeysAndShowAsPhotoOrFileInTheList()
        {
            // An attachment is its key, a space, then JSON: an object for a photo or file, an
            // array for market items.
            var image = new ChatMessage { Message = ChatMessageData.ImgKey + " {\"name\":\"a.png\",\"title\":\"cat.png\",\"size\":3,\"w\":4,\"h\":2}" };
            var file = new ChatMessage { Message = ChatMessageData.BinaryKey + " {\"name\":\"b.pdf\",\"title\":\"doc.pdf\",\"size\":7}" };
            var market = new ChatMessage { Message = ChatMessageData.MarketItemKey + " [{\"id\":1,\"userId\":\"" + Guid.Empty + "\",\"userName\":\"Carol\",\"title\":\"Bike\"}]" };

            Assert.Equal("cat.png", ((ChatMessageDataImage)image.ParseMessageData).title);
            Assert.Equal(4, ((ChatMessageDataImage)image.ParseMessageData).w);
            Assert.Equal("doc.pdf", ((ChatMessageDataBinary)file.ParseMessageData).title);
            Assert.Equal("Carol", ((ChatMessageDataMarketItems)market.ParseMessageData).Items.Single().ChatUserName);
            // Plain text, even with markup, parses to no attachment.
            Assert.Null(new ChatMessage { Message = "hello<br />there" }.ParseMessageData);

            var row = new ChatViewModel(new Chat { UserId = "bob" });
            // Setting a photo or file message as a row's last message shows a label instead of its
            // JSON.
            row.LastMessageText = image.Message;
            Assert.Equal("[Photo]", row.LastMessageText);
            row.LastMessageText = file.Message;
            Assert.Equal("[File]", row.LastMessageText);
        }
    }
}
