// The app's ChatServices and RestServices against the backend replacement (stubs/Backend), one job a test.
// The backend must be running at QUANOZA_BACKEND_URL with SSL_CERT_FILE set (the test script starts it).
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using quanoZa.Helpers;
using quanoZa.Models;
using quanoZa.Services;
using Xunit;

namespace quanoZa.Tests
{
    public class BackendTests
    {
        /// <summary>
        /// Rest is one RestServices shared by every test in this class and by DeviceTests through
        /// SignupNew; its initializer runs BackendEnv.Init before the service is constructed.
        /// </summary>
        static readonly RestServices Rest = CreateRest();

        static RestServices CreateRest()
        {
            BackendEnv.Init();
            return new RestServices();
        }

        /// <summary>
        /// Logs in on a fresh ChatServices and returns the AuthDTO as the backend answered it, so
        /// callers can check State, Name, Guid or Token. The finally block disconnects whether the
        /// login succeeds or throws, so no connection outlives the call. The domain defaults to 1;
        /// the tests pass 2 for the Closed Institute.
        /// </summary>
        internal static async Task<AuthDTO> Login(string login, string password, int domain = 1)
        {
            // Init runs here as well because DeviceTests calls this method directly, and it must
            // not depend on when the static field Rest was initialised.
            BackendEnv.Init();
            var c = new ChatServices();
            try
            {
                return await c.Login(new User { Login = login, Password = password, Domain = new ChatDomain { DomainID = domain } });
            }
            finally
            {
                c.Disconnect();
            }
        }

        /// <summary>A new user of the public university, signed up through RestServices.Signup.</summary>
        internal static async Task<(string Login, User User)> SignupNew(string password)
        {
            // Unique gives a fresh login on every call, so repeated runs against the same backend
            // never meet an existing account.
            string login = BackendEnv.Unique("u");
            // Signup takes no arguments, so the fields written onto the shared App.CurrentUser are
            // its input. They stay there afterwards, and later calls such as ResetPswd and
            // UpdatePswd read the same user.
            App.CurrentUser.Login = login;
            App.CurrentUser.Password = password;
            App.CurrentUser.Username = "New " + login;
            App.CurrentUser.Email = login + "@open.example";
            App.CurrentUser.Domain = new ChatDomain { DomainID = 1, IsPublic = true };
            return (login, await Rest.Signup());
        }

        [Fact]
        public async Task LoginTakesTheRightPasswordOnly()
        {
            // All three logins use the same seeded account. The third one names domain 2, so it
            // shows that a right password fails in another university.
            var good = await Login("alice", "alice123");
            var bad = await Login("alice", "wrong");
            var elsewhere = await Login("alice", "alice123", 2);

            Assert.Equal(AuthState.Success, good.State);
            Assert.Equal("Alice Smith", good.Name);
            // The success answer has to carry both the user's Guid and a Token, not only a state.
            Assert.False(string.IsNullOrEmpty(good.Guid) || string.IsNullOrEmpty(good.Token));
            Assert.Equal(AuthState.Invalid, bad.State);
            Assert.Equal(AuthState.Invalid, elsewhere.State);
        }

        [Fact]
        public async Task ConnectingWithABadTokenIsAnAuthenticationError()
        {
            // The seeded alice has the bot in her contact list, so the first assertion checks the
            // signed-in contact list before the token is swapped out.
            using (var alice = await BackendClient.SignIn("alice", "alice123"))
            {
                Assert.Contains(alice.Contacts.Contacts, c => c.IsBot && c.PendingMsg >= 0);
                // BecomeCurrent replaces alice's credentials with a token the backend never
                // issued. The following Connect must then be refused with an "error" event rather
                // than a thrown exception.
                alice.BecomeCurrent("alice", "not-a-token", 1);
                await alice.Svc.Connect();
                var error = alice.Wait<ChatError>("error");
                Assert.Equal("AuthenticationError", error.Class);
            }
        }

        [Fact]
        public async Task DomainsListBothUniversities()
        {
            var domains = await Rest.GetDomains();

            // Single fails if a title is missing or appears twice, so each university has to be
            // listed exactly once.
            Assert.True(domains.Single(d => d.DomainTitle == "Open University").IsPublic);
            Assert.False(domains.Single(d => d.DomainTitle == "Closed Institute").IsPublic);
        }

        [Fact]
        public async Task SignupMakesAUserInAPublicUniversityOnly()
        {
            // The first signup must return a user with an Id, and that account must then log in
            // with the same password.
            var (login, user) = await SignupNew("pw1");
            Assert.False(string.IsNullOrEmpty(user.Id));
            Assert.Equal(AuthState.Success, (await Login(login, "pw1")).State);

            // App.CurrentUser still holds the login SignupNew just registered, so this call
            // repeats it.
            Assert.Null(await Rest.Signup());   // the same login again
            App.CurrentUser.Login = BackendEnv.Unique("u");
            // A fresh login is needed here, so the refusal comes from domain 2 and not from a
            // duplicate name.
            App.CurrentUser.Domain = new ChatDomain { DomainID = 2 };
            Assert.Null(await Rest.Signup());   // closed university
        }

        [Fact]
        public async Task ResetGivesANewPasswordToKnownUsersOnly()
        {
            // SignupNew leaves the new login in App.CurrentUser, and ResetPswd acts on that login.
            var (login, _) = await SignupNew("before");

            Assert.True(await Rest.ResetPswd());
            // After the reset the old password no longer works, so the backend really replaced it.
            Assert.Equal(AuthState.Invalid, (await Login(login, "before")).State);

            // A login nobody owns makes ResetPswd answer false instead of true.
            App.CurrentUser.Login = BackendEnv.Unique("nobody");
            Assert.False(await Rest.ResetPswd());
        }

        [Fact]
        public async Task UpdateChecksTheTokenAndAnswersTheNewOne()
        {
            var (login, user) = await SignupNew("old");
            // The Id and the Password value returned by Signup are copied onto App.CurrentUser,
            // where UpdatePswd reads them to prove who is asking.
            App.CurrentUser.Id = user.Id;
            App.CurrentUser.Password = user.Password;

            string token = await Rest.UpdatePswd("new");
            Assert.False(string.IsNullOrEmpty(token));
            // The answered token has to be a fresh one, different from the value Signup returned.
            Assert.NotEqual(user.Password, token);
            Assert.Equal(AuthState.Invalid, (await Login(login, "old")).State);
            // Logging in with the new password yields exactly the token UpdatePswd answered, so
            // the app can keep using it.
            Assert.Equal(token, (await Login(login, "new")).Token);
            Assert.Equal(string.Empty, await Rest.UpdatePswd("other"));   // the old token no longer works
        }

        [Fact]
        public async Task AFileUploadedToAChatDownloadsFromIt()
        {
            // Only the Guids are kept; they address the private chat between alice and bob.
            var alice = (await Login("alice", "alice123")).Guid;
            var bob = (await Login("bob", "bob123")).Guid;
            var bytes = Encoding.UTF8.GetBytes("photo bytes " + Guid.NewGuid());
            string name = Guid.NewGuid() + ".png";

            string upload = await Rest.GetUploadUrl(name, null, alice, bob);
            // UploadFile answers an empty string when the upload succeeds.
            Assert.Equal(string.Empty, Rest.UploadFile(name, upload, new MemoryStream(bytes)));
            // The download URL is asked from bob's side, with the two ids swapped. It must still
            // equal the upload URL, so a file in a private chat is addressed the same way from
            // either end.
            string download = await Rest.GetDownloadUrl(name, null, bob, alice);

            Assert.Equal(upload, download);
            using (var http = new HttpClient())
                Assert.Equal(bytes, await http.GetByteArrayAsync(download));
        }

        [Fact]
        public async Task AMessageReachesTheOtherUserLiveAndCountsAsUnread()
        {
            // A newly signed-up user has no earlier conversation with alice, so the unread count
            // checked below starts from nothing.
            var (login, _) = await SignupNew("pw");
            using (var alice = await BackendClient.SignIn("alice", "alice123"))
            using (var other = await BackendClient.SignIn(login, "pw"))
            {
                string text = "hello " + Guid.NewGuid();
                await alice.Svc.SendMessage(other.Id, text);

                // The receiver first gets a "threadStarted" event naming alice, and then the
                // message itself. The filter on the text skips any other message that happens to
                // arrive.
                Assert.Equal("Alice Smith", other.Wait<Chat>("threadStarted").UserName);
                var got = other.Wait<ChatMessage>("message", m => m.Message == text);
                // In a private chat the receiver sees the sender's user id as the ThreadId.
                Assert.Equal(alice.Id, got.ThreadId);
                Assert.Equal("Alice Smith", got.FromUserName);
                Assert.False(got.SelfMsg || got.IsGroupThreadMsg);

                // A new sign-in reads the unread count from the backend: one message is still
                // pending until MessageDelivered marks it read.
                using (var again = await BackendClient.SignIn(login, "pw"))
                {
                    Assert.Equal(1, again.Contacts.Contacts.Single(c => c.UserId == alice.Id).PendingMsg);
                    await again.Svc.MessageDelivered(alice.Id);
                }
                // A third sign-in after MessageDelivered must see the pending count drop from 1 to
                // 0.
                using (var third = await BackendClient.SignIn(login, "pw"))
                    Assert.Equal(0, third.Contacts.Contacts.Single(c => c.UserId == alice.Id).PendingMsg);
                // Disposing the receiver's client must make the backend tell alice that this user
                // disconnected.
                other.Dispose();
                Assert.Equal(other.Id, alice.Wait<string>("userDisconnected", id => id == other.Id));
            }
        }

        [Fact]
        public async Task HistoryGivesTheLatestMessagesAndThoseBeforeOrAfterAnId()
        {
            string carol = (await Login("carol", "carol123")).Guid;
            using (var alice = await BackendClient.SignIn("alice", "alice123"))
            {
                string a = "first " + Guid.NewGuid(), b = "second " + Guid.NewGuid();
                await alice.Svc.SendMessage(carol, a);
                await alice.Svc.SendMessage(carol, b);

                // Asking with before and after both 0 returns the latest messages. The two just
                // sent are its last two entries, in sending order.
                await alice.Svc.RequestHistory(carol, 0, 0);
                var latest = alice.Wait<ChatMessage[]>("history");
                Assert.Equal(new[] { a, b }, latest.Skip(latest.Length - 2).Select(m => m.Message));
                // alice sent the message herself, so it comes back flagged as her own.
                Assert.True(latest.Last().SelfMsg);
                // Asking for messages before b's ID ends with a, the message sent just before b.
                await alice.Svc.RequestHistory(carol, latest.Last().ID, 0);
                Assert.Equal(a, alice.Wait<ChatMessage[]>("history").Last().Message);
                // Asking for messages after a's ID returns only b. Given a then b, the answer is
                // exactly [b].
                await alice.Svc.RequestHistory(carol, 0, latest[latest.Length - 2].ID);
                Assert.Equal(new[] { b }, alice.Wait<ChatMessage[]>("history").Select(m => m.Message));
            }
        }

        [Fact]
        public async Task SearchFindsPeopleAndUnitsOfTheOwnUniversity()
        {
            using (var alice = await BackendClient.SignIn("alice", "alice123"))
            {
                // The query "CAR" is upper case but must still find the login "carol", and only
                // her.
                await alice.Svc.SearchConact("CAR");
                var people = alice.Wait<SearchResultDTO>("search");
                await alice.Svc.SearchConact("physics");
                var units = alice.Wait<SearchResultDTO>("search");
                // dave belongs to the Closed Institute, so alice's search must not reach him.
                await alice.Svc.SearchConact("dave");
                var closed = alice.Wait<SearchResultDTO>("search");

                Assert.True(string.IsNullOrEmpty(people.context));
                Assert.Equal("carol", people.users.Single().UserLogin);
                var unit = units.users.Single();
                Assert.Equal(ContactKind.GroupUnit, unit.Kind);
                // The unit found by "physics" must list three members through GetUsersInGroupUnit.
                Assert.Equal(3, (await alice.Svc.GetUsersInGroupUnit(unit.UserId)).users.Length);
                Assert.Empty(closed.users);
            }
        }

        [Fact]
        public async Task AGroupIsCreatedJoinedListedAndLeft()
        {
            using (var alice = await BackendClient.SignIn("alice", "alice123"))
            using (var bob = await BackendClient.SignIn("bob", "bob123"))
            {
                await alice.Svc.CreateGroupChat("Lab team");
                // The creator learns the new group's id from the "threadCreated" event, and every
                // later call on the group needs that id.
                string id = alice.Wait<Chat>("threadCreated").ThreadId;
                await alice.Svc.AddUserToGroupChat(id, bob.Id);
                Assert.Equal("Lab team", bob.Wait<Chat>("threadStarted", c => c.ThreadId == id).Title);

                var members = await alice.Svc.GetUsersInGroupThread(id);
                // Both lists are sorted before comparing because the members can come back in any
                // order.
                Assert.Equal(new[] { alice.Id, bob.Id }.OrderBy(x => x), members.Select(m => m.UserId).OrderBy(x => x));
                // A search for people to add to this group must leave out bob, who is already a
                // member.
                await alice.Svc.SearchConactToJoinGroup("b", id);
                Assert.DoesNotContain(alice.Wait<SearchResultDTO>("search").users, u => u.UserId == bob.Id);

                // bob leaves the group from his own client, and alice then sees only herself left.
                await bob.Svc.RemoveUserFromGroupThread(id);
                Assert.Equal(alice.Id, (await alice.Svc.GetUsersInGroupThread(id)).Single().UserId);
            }
        }

        [Fact]
        public async Task ABroadcastThreadLeadsToItsDiscussionAndBack()
        {
            using (var bob = await BackendClient.SignIn("bob", "bob123"))
            {
                // bob's contact list holds exactly one broadcast thread, or Single fails.
                var news = bob.Contacts.Contacts.Single(c => c.IsBroadcast);
                // FindAssignedThread goes from the broadcast thread to its discussion group.
                // Applied to the discussion, it must lead back to the broadcast's own ThreadId.
                var discussion = await bob.Svc.FindAssignedThread(news.ThreadId);
                Assert.Equal("University news discussion", discussion.Title);
                Assert.Equal(ContactKind.GroupThread, discussion.Kind);
                Assert.Equal(news.ThreadId, (await bob.Svc.FindAssignedThread(discussion.ThreadId)).ThreadId);
            }
        }

        [Fact]
        public async Task ContactInfoNamesTheUniversity()
        {
            // dave is looked up in domain 2 only to get his Guid. alice, in domain 1, then asks
            // about him across universities.
            string dave = (await Login("dave", "dave123", 2)).Guid;
            using (var alice = await BackendClient.SignIn("alice", "alice123"))
            {
                var info = await alice.Svc.GetContactDetailInfo(dave);
                Assert.Equal("dave", info.UserLogin);
                Assert.Equal("Closed Institute", info.ChatDomain.DomainTitle);
            }
        }

        [Fact]
        public async Task NewMessagesComeForChatsNotCachedLocally()
        {
            var auth = await Login("alice", "alice123");
            // Emptying the local database leaves no chat cached, so every chat GetNewMessages
            // returns should be marked as not locally cached.
            App.Database.DeleteAll();
            App.CurrentUser.Login = "alice";
            // The login token, not the plain password, goes into App.CurrentUser.Password before
            // GetNewMessages runs.
            App.CurrentUser.Password = auth.Token;
            App.CurrentUser.Domain = new ChatDomain { DomainID = 1 };

            var chats = ChatServices.GetNewMessages(ClientPlatform.Android);

            var bot = chats.Single(c => c.IsBot);
            Assert.True(bot.IsNotLocalyCached);
            // The bot's first message parses as market items, and the single item's author is
            // Carol White.
            var item = ((ChatMessageDataMarketItems)bot.Messages.First().ParseMessageData).Items.Single();
            Assert.Equal("Carol White", item.ChatUserName);
            // The bot's messages must carry the bot chat's id as their ThreadId.
            Assert.Equal(bot.Id, bot.Messages.First().ThreadId);
        }

        [Fact]
        public async Task APushDeviceIsRegisteredAndRemoved()
        {
            using (var bob = await BackendClient.SignIn("bob", "bob123"))
            {
                string device = BackendEnv.Unique("device-");
                // Registering answers "ok", and the first unregister does too. A second unregister
                // of the same device answers "unknown" because it is already gone.
                Assert.Equal("ok", await bob.Svc.RegisterDevice4Push(device));
                Assert.Equal("ok", await bob.Svc.UnregisterDevice4Push(device));
                Assert.Equal("unknown", await bob.Svc.UnregisterDevice4Push(device));
            }
        }
    }
}
