// Jobs J3 to J21 on the console device, typed into as a person would (see DeviceTests for the phone). A second user
// is a second phone where the job has two sides on screen, else the app's own ChatServices in this process.
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using quanoZa.DB;
using quanoZa.Helpers;
using Xunit;

namespace quanoZa.Tests
{
    public partial class DeviceTests
    {
        /// <summary>
        /// Signs up a new Open University user through BackendTests.SignupNew, waiting
        /// synchronously because the job tests are not async. The password is always "pw", and the
        /// returned name is the Username Signup answered.
        /// </summary>
        static (string Login, string Name, string Id) NewUser()
        {
            BackendEnv.Init();
            var (login, user) = BackendTests.SignupNew("pw").GetAwaiter().GetResult();
            return (login, user.Username, user.Id);
        }

        /// <summary>
        /// Unlike LogIn, this works for a new user who has no "Study group" yet: it only checks for
        /// the search button of the chat list. The data folder is not returned, so the device state
        /// is thrown away.
        /// </summary>
        static Phone SignedInAs(string login, string password)
        {
            var phone = new Phone(NewFolder());
            phone.Do("pick " + phone.N("Picker University") + " Open University");
            phone.Type("Entry Username", login);
            phone.Type("Entry Password", password);
            Assert.Contains("Toolbar: [fa-search]", phone.Tap("Button Login"));
            return phone;
        }

        static BackendClient Client(string login, string password) => BackendClient.SignIn(login, password).GetAwaiter().GetResult();

        /// <summary>
        /// Finds the first dialog of the given kind on screen and answers it by its number. For
        /// example, "-- dialog 3 prompt" with answer "Lab" sends "answer 3 Lab".
        /// </summary>
        static string Answer(Phone phone, string kind, string answer)
        {
            return phone.Do("answer " + Regex.Match(phone.Screen, @"-- dialog (\d+) " + kind).Groups[1].Value + " " + answer);
        }

        // A tappable part inside a row has its own number after the row's.
        static string TapPart(Phone phone, string text)
        {
            // The text is escaped, so brackets such as "[fa-user]" match literally.
            return phone.Do("tap " + Regex.Match(phone.Screen, @"\[(\d+)\] " + Regex.Escape(text)).Groups[1].Value);
        }

        static string Search(Phone phone, string query)
        {
            phone.Type("Entry Type searching name", query);
            return phone.Tap("Button Search");
        }

        /// <summary>
        /// Choice "1" in the attach action sheet leads to a photo dialog and any other choice to a
        /// file dialog. The path is given as the answer to that dialog.
        /// </summary>
        static string Attach(Phone phone, string choice, string file)
        {
            phone.Tap("[fa-paperclip]");
            Answer(phone, "actionsheet", choice);
            return Answer(phone, choice == "1" ? "photo" : "file", file);
        }

        /// <summary>
        /// Polls the backend's log up to 20 times, a quarter second apart, until the pattern
        /// appears. It returns the first capture group, or an empty string if the pattern never
        /// showed.
        /// </summary>
        static string BackendLog(string pattern)
        {
            var log = Environment.GetEnvironmentVariable("QUANOZA_BACKEND_LOG");
            Assert.False(log == null, "QUANOZA_BACKEND_LOG names the backend's log (the test script sets it)");
            for (int i = 0; i < 20 && !Regex.IsMatch(File.ReadAllText(log), pattern); i++)
            {
                Thread.Sleep(250);
            }
            return Regex.Match(File.ReadAllText(log), pattern).Groups[1].Value;
        }

        [Fact]
        public void J3_PickingAUniversityEnablesLoginAndSignupOnlyWherePublic()
        {
            using (var phone = new Phone(NewFolder()))
            {
                // Before any pick, login is disabled. Picking the closed university enables login
                // (the line ends right after "Button Login") and disables signup; picking the open
                // one enables signup again.
                Assert.Contains("items: 0) Open University | 1) Closed Institute", phone.Screen);
                Assert.Contains("Button Login (disabled)", phone.Screen);
                var closed = phone.Do("pick " + phone.N("Picker University") + " Closed Institute");
                Assert.Matches(@"Button Login\r?\n", closed);
                Assert.Contains("Button Signup (disabled)", closed);
                Assert.Matches(@"Button Signup\r?\n", phone.Do("pick " + phone.N("Picker University") + " Open University"));
            }
        }

        [Fact]
        public void J4_AWrongPasswordFailsAndOffersTheResetThenTheRightOneOpensTheChatList()
        {
            using (var phone = new Phone(NewFolder()))
            {
                phone.Do("pick " + phone.N("Picker University") + " Open University");
                // Even with no username typed, login goes to the backend and fails.
                Assert.Contains("Label: Login failed", phone.Tap("Button Login")); // no username: no built-in account either
                phone.Type("Entry Username", "carol");
                phone.Type("Entry Password", "wrong");
                var failed = phone.Tap("Button Login");
                Assert.Contains("Label: Login failed", failed);
                // After a failed login the password entry is empty and the reset link is offered.
                Assert.Matches(@"Entry Password:\r?\n", failed);
                Assert.Contains("Click here to reset your password", failed);

                phone.Type("Entry Password", "carol123");
                Assert.Contains("Toolbar: [fa-search]", phone.Tap("Button Login"));
            }
        }

        [Fact]
        public void J5_SignupAsksNameAndEmailSendsNothingWithAFieldEmptyThenCreatesTheAccount()
        {
            string login = BackendEnv.Unique("signup");
            using (var phone = new Phone(NewFolder()))
            {
                phone.Do("pick " + phone.N("Picker University") + " Open University");
                phone.Type("Entry Username", login);
                phone.Type("Entry Password", "pw");
                // The first Signup tap only shows the Name and Email entries.
                Assert.Contains("Entry Email", phone.Tap("Button Signup"));
                // Tapping Signup with Name and Email still empty must stay on the login page
                // without a failure message, so nothing was sent to the backend.
                var empty = phone.Tap("Button Signup");
                Assert.StartsWith("== Login ==", empty);
                Assert.DoesNotContain("Signup is failed", empty);

                phone.Type("Entry Name", "Signup Tester");
                phone.Type("Entry Email", login + "@open.example");
                Assert.Contains("Toolbar: [fa-search]", phone.Tap("Button Signup"));
            }
            // The account made through the device has to log in on the backend with the typed
            // password.
            Assert.Equal(AuthState.Success, BackendTests.Login(login, "pw").Result.State);
        }

        [Fact]
        public void J6_AResetPasswordIsMailedAndThenLogsIn()
        {
            var user = NewUser();
            using (var phone = new Phone(NewFolder()))
            {
                phone.Do("pick " + phone.N("Picker University") + " Open University");
                phone.Type("Entry Username", user.Login);
                phone.Type("Entry Password", "forgotten");
                // A failed login is what brings up the reset link.
                phone.Tap("Button Login");
                Assert.Contains("New password was sent to your email", phone.Tap("Click here to reset your password"));
            }
            // The new password is read from the mail line the backend writes to its log; the dot
            // in the address is escaped for the regex.
            string password = BackendLog("To " + user.Login + @"@open\.example: your new password is (\S+)");
            Assert.NotEqual(string.Empty, password);
            SignedInAs(user.Login, password).Dispose();
        }

        [Fact]
        public void J7_RowsShowTitleLastMessageItsTimeAndTheUnreadMark()
        {
            var user = NewUser();
            using (var phone = SignedInAs(user.Login, "pw"))
            using (var bob = Client("bob", "bob123"))
            {
                // bob sends an image message in its raw form. The chat row must show "[Photo]"
                // instead of that text, followed by the hour of the local time.
                bob.Svc.SendMessage(user.Id, "!#!img {\"name\":\"x.png\",\"title\":\"x.png\"}").Wait();
                phone.WaitFor("Row: [fa-user] | Bob Jones | [Photo] | " + DateTime.Now.ToString("HH:"));
                Assert.Contains("[fa-envelope]", phone.Screen);
            }
        }

        [Fact]
        public void J8_OpeningAChatShowsItsMessagesAndClearsTheUnreadMark()
        {
            var user = NewUser();
            using (var phone = SignedInAs(user.Login, "pw"))
            using (var bob = Client("bob", "bob123"))
            {
                string text = Unique("J8");
                bob.Svc.SendMessage(user.Id, text).Wait();
                // The chat is opened only once it is marked unread, so going back afterwards shows
                // the mark was cleared by opening it.
                phone.WaitFor("[fa-envelope]");
                phone.Tap("Bob Jones");
                phone.WaitFor("Row: " + text);
                Assert.DoesNotContain("[fa-envelope]", phone.Do("back"));
            }
        }

        [Fact]
        public void J9_SearchOpensPeopleAndListsAGroupUnitsMembers()
        {
            using (var phone = SignedInAs("alice", "alice123"))
            {
                phone.Tap("Toolbar: [fa-search]");
                // A person found by search opens a chat titled with her name.
                Search(phone, "carol");
                Assert.StartsWith("== Carol White ==", phone.Tap("Carol White"));
                phone.Do("back");
                Search(phone, "physics");
                // A group unit found by search opens a list of its members, and tapping one opens
                // a chat with him.
                Assert.Contains("Bob Jones", phone.Tap("Physics department"));
                Assert.StartsWith("== Bob Jones ==", phone.Tap("Bob Jones"));
            }
        }

        [Fact]
        public void J10_ANewGroupChatIsCreatedOpenedAndListed()
        {
            string name = Unique("Group");
            using (var phone = SignedInAs("alice", "alice123"))
            {
                phone.Tap("Menu: New group chat");
                // Answering the new-group prompt opens the chat under that name, and going back
                // shows it in the chat list.
                Assert.StartsWith("== " + name + " ==", Answer(phone, "prompt", name));
                Assert.Contains("| " + name, phone.Do("back"));
            }
        }

        [Fact]
        public void J11_AChangedPasswordIsKeptAndOnlyTheNewOneLogsIn()
        {
            var user = NewUser();
            string data;
            // The data folder is reused below so the relaunched device runs with the changed
            // password it kept.
            using (var phone = new Phone(data = NewFolder()))
            {
                phone.Do("pick " + phone.N("Picker University") + " Open University");
                phone.Type("Entry Username", user.Login);
                phone.Type("Entry Password", "pw");
                phone.Tap("Button Login");
                phone.Tap("Menu: View profile");
                phone.Type("Entry new password", "changed");
                Assert.Contains("Password is updated", phone.Tap("Button Save"));
            }
            using (var phone = new Phone(data))
            {
                Thread.Sleep(2000); // a refused token would sign the app out once it connects
                Assert.Contains("Toolbar: [fa-search]", phone.Do("show"));
            }
            // On the backend, only the new password logs in after the change.
            Assert.Equal(AuthState.Invalid, BackendTests.Login(user.Login, "pw").Result.State);
            Assert.Equal(AuthState.Success, BackendTests.Login(user.Login, "changed").Result.State);
        }

        [Fact]
        public void J12_SignOutRemovesThePushDeviceAndTheLocalChats()
        {
            string data;
            using (var phone = SignedIn("alice", "alice123", out data))
            {
                // The device's registration id is read before signing out, then looked for in the
                // backend log's removal line.
                string id = Regex.Match(phone.Do("show"), @"gcm registration id: (\S+)").Groups[1].Value;
                Assert.StartsWith("== Login ==", phone.Tap("Menu: Sign out"));
                Assert.Equal(id, BackendLog(@"\[push\] device (" + id + ") removed"));
                using (var db = Database(data))
                {
                    // Signing out empties the Contact table of the device's database.
                    Assert.Equal(0, db.Table<Contact>().Count());
                }
            }
        }

        [Fact]
        public void J13_ASentMessageShowsAtOnceReachesTheOtherDeviceAndIsKeptOnBoth()
        {
            string aliceData, bobData, text = Unique("J13");
            using (var alice = SignedIn("alice", "alice123", out aliceData))
            using (var bob = SignedIn("bob", "bob123", out bobData))
            {
                alice.Tap("Study group");
                bob.Tap("Study group");
                // Tapping send with an empty entry and then sending only spaces must leave the row
                // count unchanged.
                string rows = Regex.Match(alice.Tap("[fa-paper-plane]"), @"List: \d+ rows").Value;
                Assert.Contains(rows, alice.Send("   "));

                // The sender sees the message as soon as it is sent. The receiver sees it prefixed
                // with the sender's name.
                Assert.Contains("Row: " + text, alice.Send(text));
                bob.WaitFor("Row: Alice Smith | " + text);
                Thread.Sleep(500);
            }
            foreach (var data in new[] { aliceData, bobData })
            {
                using (var db = Database(data))
                {
                    // Both databases must keep the message with a MsgId above 0, which the backend
                    // assigns.
                    Assert.True(db.Table<Message>().ToList().Any(m => m.Text == text && m.MsgId > 0));
                }
            }
        }

        [Fact]
        public void J14_ALiveMessageShowsInTheOpenChatOrMarksItsRow()
        {
            var user = NewUser();
            using (var phone = SignedInAs(user.Login, "pw"))
            using (var bob = Client("bob", "bob123"))
            {
                string userId = user.Id, first = Unique("J14"), second = Unique("J14");
                // With the chat list open, a live message updates the row and marks it unread.
                // With the chat open, the next message appears as a row in it.
                bob.Svc.SendMessage(userId, first).Wait();
                phone.WaitFor("Bob Jones | " + first);
                Assert.Contains("[fa-envelope]", phone.Screen);

                phone.Tap("Bob Jones");
                bob.Svc.SendMessage(userId, second).Wait();
                phone.WaitFor("Row: " + second);
            }
        }

        [Fact]
        public void J15_PullingLoadsOlderMessagesFromTheServer()
        {
            var user = NewUser();
            using (var bob = Client("bob", "bob123"))
            {
                string userId = user.Id;
                // The 14 messages are sent before the user first signs in, so all of them must
                // come from the server.
                for (int i = 1; i <= 14; i++)
                {
                    bob.Svc.SendMessage(userId, "J15 message " + i).Wait();
                }
            }
            using (var phone = SignedInAs(user.Login, "pw"))
            {
                phone.Tap("Bob Jones");
                // On opening, message 14 shows but message 2 does not, so only the latest part of
                // the history is loaded. The trailing line break keeps "message 1" from matching
                // 10 to 14.
                Assert.DoesNotContain("J15 message 2\n", phone.WaitFor("J15 message 14"));
                phone.Do("pull");
                phone.WaitFor("J15 message 1\n");

                // A pull that finds nothing older leaves no mark: the chat reopened later appends what is new.
                phone.Do("pull");
                phone.Do("back");
                using (var bob = Client("bob", "bob123"))
                {
                    bob.Svc.SendMessage(user.Id, "J15 message 15").Wait();
                }
                phone.WaitFor("Bob Jones | J15 message 15");
                phone.Tap("Bob Jones");
                Assert.Matches(@"J15 message 14\n[\s\S]*J15 message 15", phone.WaitFor("Row: J15 message 15"));
            }
        }

        [Fact]
        public void J16_APhotoIsSentShownDownloadedByTheReceiverAndOpensFullPage()
        {
            string aliceData, bobData, photo = Path.Combine(NewFolder(), Unique("cat").Replace(' ', '-') + ".png");
            // The photo is written from a fixed base64 string with a .png name.
            File.WriteAllBytes(photo, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAAAAAA6fptVAAAACklEQVR4nGNgAAAAAgABSK+kcQAAAABJRU5ErkJggg=="));
            using (var alice = SignedIn("alice", "alice123", out aliceData))
            using (var bob = SignedIn("bob", "bob123", out bobData))
            {
                alice.Tap("Study group");
                bob.Tap("Study group");
                Assert.Contains("[image]", Attach(alice, "1", photo));

                // On the receiver, the photo row shows its name and size as "0 Kb".
                bob.WaitFor(Path.GetFileName(photo) + ", 0 Kb");
                Assert.Contains("[image]", bob.Tap(Path.GetFileName(photo)));
                // Tapping the image opens a full page whose title line is empty.
                Assert.StartsWith("==  ==", bob.Tap("[image]"));

                bob.Do("back");
                bob.Do("offline");
                Assert.Contains("toast: No connection", Attach(bob, "1", photo));
                bob.Do("online");

                // Overwriting the photo with 3 MiB of zeros pushes it over the 2048 Kb limit, so
                // the send is refused.
                File.WriteAllBytes(photo, new byte[3 * 1024 * 1024]);
                Assert.Contains("Can't send file", Attach(bob, "1", photo));
            }
        }

        [Fact]
        public void J17_AFileIsSentAsNameAndSizeAndOpensItsDownloadUrl()
        {
            string file = Path.Combine(NewFolder(), Unique("notes").Replace(' ', '-') + ".txt");
            File.WriteAllText(file, "J17 contents");
            using (var phone = SignedInAs("alice", "alice123"))
            {
                phone.Tap("Study group");
                Attach(phone, "2", file);
                phone.WaitFor(Path.GetFileName(file) + ", 0Kb");
                // Tapping a file row opens a browser on its download URL, and fetching that URL
                // gives the file's contents.
                var url = Regex.Match(phone.Tap(Path.GetFileName(file)), @"browser: (\S+)").Groups[1].Value;
                using (var http = new HttpClient())
                {
                    Assert.Equal("J17 contents", http.GetStringAsync(url).Result);
                }

                // The browser dialog is dismissed first. Then, offline, tapping the file must stay
                // in the chat without opening a browser.
                phone.Do("dismiss " + Regex.Match(phone.Screen, @"-- dialog (\d+) browser").Groups[1].Value);
                phone.Do("offline");
                var offline = phone.Tap(Path.GetFileName(file));
                Assert.StartsWith("== Study group ==", offline);
                Assert.DoesNotContain("browser:", offline);
            }
        }

        [Fact]
        public void J18_TappingAMessageWithLinksOffersThemAndOpensTheChosenOne()
        {
            using (var phone = SignedInAs("alice", "alice123"))
            {
                phone.Tap("Study group");
                // Unique appends its suffix after "or", so the message holds the link followed by
                // other text.
                phone.Send(Unique("see www.example.com or"));
                Assert.Contains("actionsheet \"Open link\"", TapPart(phone, "Link: see www.example.com"));
                Assert.Contains("browser: http://www.example.com/", Answer(phone, "actionsheet", "1"));
            }
        }

        [Fact]
        public void J19_ABotOfferListsItemsAndItsAuthorOpensAChat()
        {
            using (var phone = SignedInAs("alice", "alice123"))
            {
                // The bot's chat shows its offer. Tapping the author part of an item opens a
                // private chat with that author.
                Assert.Contains("Used bike", phone.Tap("Market bot"));
                Assert.StartsWith("== Carol White ==", TapPart(phone, "Tap: [fa-user] Carol White"));
            }
        }

        [Fact]
        public void J20_APrivateChatFollowsOnlineStateLiveAndShowsUserInfo()
        {
            var user = NewUser();
            using (var phone = SignedInAs("alice", "alice123"))
            {
                phone.Tap("Toolbar: [fa-search]");
                Search(phone, user.Login);
                // The new user has never connected, so the private chat starts as offline.
                Assert.Contains("Toolbar: offline", phone.Tap(user.Name));
                // A message is sent first, so the chat exists before the other user comes online.
                phone.Send(Unique("J20 hello"));
                using (Client(user.Login, "pw"))
                {
                    // Signing the other user in and out through the app's ChatServices switches
                    // the toolbar to online and back to offline live.
                    phone.WaitFor("Toolbar: online");
                }
                phone.WaitFor("Toolbar: offline");
                // The Info alert shows the other user's login and university.
                Assert.Contains("alert \"" + user.Name + "\": Login: " + user.Login + " University: Open University", phone.Tap("Menu: Info"));
            }
        }

        [Fact]
        public void J21_GroupChatInviteMembersLeaveAndThePairedThread()
        {
            var user = NewUser();
            string name = Unique("Team");
            using (var alice = SignedInAs("alice", "alice123"))
            using (var other = SignedInAs(user.Login, "pw"))
            {
                alice.Tap("Menu: New group chat");
                Answer(alice, "prompt", name);
                alice.Tap("Menu: Invite user");
                Search(alice, user.Login);
                alice.Tap(user.Name);
                // The invited user's chat list must show the new group live.
                other.WaitFor("| " + name);

                alice.Do("back");
                Assert.Contains(user.Name, alice.Tap("Menu: Chat info"));
                alice.Do("back");
                alice.Tap("Menu: Leave chat");
                // Confirming the leave alert with choice 1 removes the group from the chat list.
                Assert.DoesNotContain("| " + name, Answer(alice, "alert", "1"));

                // The broadcast thread's menu leads to its discussion chat.
                alice.Tap("[fa-bullhorn] | University news");
                Assert.StartsWith("== University news discussion ==", alice.Tap("Menu: Chat for discussion"));
            }
        }
    }
}
