// Jobs J1, J2, J22, J23 and J24 on the console device (stubs/Device), each device run as its own program the way
// the README starts it, typed into as a person would. They need the backend replacement running at
// QUANOZA_BACKEND_URL, with SSL_CERT_FILE trusting its certificate; they sign in as the seeded alice and bob.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using quanoZa.DB;
using SQLite;
using Xunit;

namespace quanoZa.Tests
{
    public partial class DeviceTests
    {
        /// <summary>
        /// The id that the push hub must show as the device's tag once alice has signed in; J22
        /// compares against it.
        /// </summary>
        const string AliceId = "a11ce000-0000-4000-8000-000000000001";

        // One phone: the device program on its own data folder, talked to through stdin/stdout.
        sealed class Phone : IDisposable
        {
            readonly Process process;

            /// <summary>
            /// Starts the device program under dotnet with its own data folder, and with --share
            /// only when a file is to be shared in. Redirecting stdin and stdout requires
            /// UseShellExecute to be false. The constructor blocks until the first page has
            /// printed, so Screen is filled as soon as the Phone exists.
            /// </summary>
            public Phone(string data, string share = null)
            {
                var info = new ProcessStartInfo("dotnet")
                {
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    UseShellExecute = false
                };
                // The device assembly is found through the type the tests reference, so the same
                // build the tests compiled against is the one that runs.
                info.ArgumentList.Add(typeof(Stubs.ConsoleDevice).Assembly.Location);
                info.ArgumentList.Add("--data");
                info.ArgumentList.Add(data);
                if (share != null)
                {
                    info.ArgumentList.Add("--share");
                    info.ArgumentList.Add(share);
                }
                process = Process.Start(info);
                Screen = Read();
            }

            /// <summary>
            /// The last print read from the device; each Do replaces it.
            /// </summary>
            public string Screen { get; private set; }

            // One print: the lines up to the empty line that ends it.
            string Read()
            {
                var text = new StringBuilder();
                // Reading happens on a separate task so the wait below can give up after 90
                // seconds instead of hanging on a silent device.
                var reading = Task.Run(() =>
                {
                    string line;
                    // A print ends at end of output, or at an empty line once a "== " page heading
                    // has been read. Empty lines that come before any heading therefore do not cut
                    // the print short.
                    while ((line = process.StandardOutput.ReadLine()) != null && !(line.Length == 0 && text.ToString().Contains("== ")))
                    {
                        if (!line.StartsWith("> ")) // the device echoes each command
                        {
                            text.AppendLine(line);
                        }
                    }
                });
                // On timeout the failure message carries whatever part of the print did arrive.
                Assert.True(reading.Wait(TimeSpan.FromSeconds(90)), "The device did not answer:\n" + text);
                return text.ToString();
            }

            public string Do(string command)
            {
                // Every command is expected to answer with exactly one print; otherwise Screen and
                // the device fall out of step.
                process.StandardInput.WriteLine(command);
                return Screen = Read();
            }

            // The number of the last numbered line on screen that holds the text.
            public string N(string text)
            {
                // Only lines that start with a number in brackets count, and the last match wins
                // when several rows hold the text. For example, "[7] Button Login" gives "7".
                var line = Screen.Split('\n').LastOrDefault(l => l.Contains(text) && Regex.IsMatch(l, @"^\[\d+\]"));
                Assert.True(line != null, "No [n] with \"" + text + "\" on screen:\n" + Screen);
                return Regex.Match(line, @"^\[(\d+)\]").Groups[1].Value;
            }

            public string Tap(string text) => Do("tap " + N(text));

            /// <summary>
            /// Produces a command such as "type 4 alice", where 4 is the number of the line that
            /// holds the entry's text.
            /// </summary>
            public string Type(string text, string value) => Do("type " + N(text) + " " + value);

            public string Send(string text)
            {
                // Types into the message entry and then taps the send icon. The returned print is
                // the one that follows the tap.
                Type("Entry Type message", text);
                return Tap("[fa-paper-plane]");
            }

            // Asks for the screen again until it holds the text (things that come over the network).
            public string WaitFor(string text)
            {
                // Asks at most 20 times, half a second apart, so about ten seconds plus the
                // device's own answer times. It stops early once the text is on screen.
                for (int i = 0; i < 20 && !Screen.Contains(text); i++)
                {
                    Thread.Sleep(500);
                    Do("show");
                }
                Assert.Contains(text, Screen);
                return Screen;
            }

            /// <summary>
            /// Asks the device to quit and waits ten seconds before killing its whole process tree.
            /// Any exception, such as writing to a process that has already exited, is swallowed so
            /// Dispose itself never throws.
            /// </summary>
            public void Dispose()
            {
                try
                {
                    process.StandardInput.WriteLine("quit");
                    if (!process.WaitForExit(10000))
                    {
                        process.Kill(true);
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        static string NewFolder()
        {
            // Each phone gets an empty folder of its own under the temp path, named by a 32-digit
            // GUID with no hyphens.
            var folder = Path.Combine(Path.GetTempPath(), "quanoZa-device-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Appends the first 8 hex digits of a GUID, as in "J1 after launch 1a2b3c4d", so texts
        /// from earlier runs never match.
        /// </summary>
        static string Unique(string text) => text + " " + Guid.NewGuid().ToString("N").Substring(0, 8);

        static void LogIn(Phone phone, string login, string password)
        {
            // The phone must be on the login page. After login, "Study group" on screen shows the
            // chat list of a seeded user has loaded.
            Assert.StartsWith("== Login ==", phone.Screen);
            phone.Do("pick " + phone.N("Picker University") + " Open University");
            phone.Type("Entry Username", login);
            phone.Type("Entry Password", password);
            phone.Tap("Button Login");
            Assert.Contains("Study group", phone.Screen);
        }

        /// <summary>
        /// The data folder is handed out so a test can start another device on the same folder or
        /// open its database.
        /// </summary>
        static Phone SignedIn(string login, string password, out string data)
        {
            data = NewFolder();
            var phone = new Phone(data);
            LogIn(phone, login, password);
            return phone;
        }

        /// <summary>
        /// The device keeps its chats in chats.db inside its data folder; the caller disposes the
        /// connection.
        /// </summary>
        static SQLiteConnection Database(string data) => new SQLiteConnection(Path.Combine(data, "chats.db"));

        [Fact]
        public void J1_LaunchShowsTheLoginPageThenTheConnectedChatListOnceSignedIn()
        {
            string data;
            // The first run only signs in. The second run on the same folder must skip the login
            // page, which shows the signed-in state is kept in the folder.
            using (var phone = new Phone(data = NewFolder()))
            {
                Assert.StartsWith("== Login ==", phone.Screen);
                Assert.Contains("Open University", phone.Screen);
                LogIn(phone, "alice", "alice123");
            }

            using (var phone = new Phone(data))
            {
                Assert.DoesNotContain("== Login ==", phone.Screen);
                phone.Tap("Study group");
                string text = Unique("J1 after launch");
                var screen = phone.Send(text);
                Assert.Contains("Row: " + text, screen);
                // No "No connection" on the screen after a send means the relaunched app is
                // connected.
                Assert.DoesNotContain("No connection", screen);
            }
        }

        [Fact]
        public void J2_AFileSharedFromAnotherAppIsSentToTheChosenChat()
        {
            string data;
            // Signing in and quitting straight away leaves a signed-in data folder for the share
            // runs below.
            using (SignedIn("alice", "alice123", out data))
            {
            }
            string file = Path.Combine(NewFolder(), Unique("notes").Replace(' ', '-') + ".txt");
            File.WriteAllText(file, "shared from another app");

            using (var phone = new Phone(data, file))
            {
                Assert.StartsWith("== Select chat to send ==", phone.Screen);
                var screen = phone.Tap("Study group");
                Assert.StartsWith("== Study group ==", screen);
                // A file this small shows its size as 0Kb.
                Assert.Contains(Path.GetFileName(file) + ", 0Kb", phone.WaitFor(Path.GetFileName(file)));
            }

            string bare = Path.Combine(NewFolder(), "README");
            File.WriteAllText(bare, "a name with no extension");
            // A file name with no extension must still reach the chat picker.
            using (var phone = new Phone(data, bare))
            {
                Assert.StartsWith("== Select chat to send ==", phone.Screen);
            }

            string big = Path.Combine(NewFolder(), "big.bin");
            // 3 MiB is 3072 Kb, above the 2048 Kb limit, so the app refuses the share with an
            // alert before any chat is picked.
            File.WriteAllBytes(big, new byte[3 * 1024 * 1024]);
            using (var phone = new Phone(data, big))
            {
                Assert.Contains("alert: Can't send file. Limit size of file attachment is 2048 Kb", phone.Screen);
            }
            File.Delete(big);
        }

        [Fact]
        public void J22_TheDeviceRegistersForPushAndIsTaggedWithTheUserOnceSignedIn()
        {
            string data = NewFolder(), id;
            using (var phone = new Phone(data))
            {
                // Before any login the device already has a registration id, and the hub holds it
                // with an empty tag list.
                id = Regex.Match(phone.Do("show"), @"gcm registration id: (\S+)").Groups[1].Value;
                Assert.Contains("hub registration: " + id + " tags []", phone.Screen);

                LogIn(phone, "alice", "alice123");

                Assert.Contains("hub registration: " + id + " tags [" + AliceId + "]", phone.Do("show"));
            }

            using (var phone = new Phone(data))
            {
                // After a relaunch the tag is still there, and the id is kept in the Settings
                // table under PushDeviceToken.
                Assert.Contains("hub registration: " + id + " tags [" + AliceId + "]", phone.Do("show"));
                using (var db = Database(data))
                {
                    Assert.Equal(id, db.Table<Settings>().First(s => s.Name == "PushDeviceToken").Value);
                }
            }
        }

        [Fact]
        public void J23_PushesFetchNewMessagesAndShowNotifications()
        {
            string aliceData, bobData;
            using (var alice = SignedIn("alice", "alice123", out aliceData))
            using (var bob = SignedIn("bob", "bob123", out bobData))
            {
                alice.Do("offline"); // the app's live connection goes: only the push brings the message
                bob.Tap("Study group");
                string text = Unique("J23 from bob");
                bob.Send(text);

                // The "newmsg" push alone must fetch bob's message, which then appears in alice's
                // local database.
                Assert.Contains("notification \"UIS chat\": You have new messages", alice.Do("push event=newmsg"));
                using (var db = Database(aliceData))
                {
                    Assert.Contains(text, db.Table<Message>().ToList().Select(m => m.Text));
                }

                string hello = Unique("hello");
                // A push carrying a message shows that text as the notification. A push with any
                // other key shows "Unknown message details" together with the key and value it was
                // given.
                Assert.Contains("notification \"UIS chat\": " + hello, alice.Do("push message=" + hello));
                Assert.Contains("notification \"Unknown message details\": colour=blue", alice.Do("push colour=blue"));
            }
        }

        [Fact]
        public void J24_OfflineTheAppSaysSoAndBackOnlineMessagesFlowAgain()
        {
            string aliceData, bobData;
            using (var alice = SignedIn("alice", "alice123", out aliceData))
            using (var bob = SignedIn("bob", "bob123", out bobData))
            {
                alice.Tap("Study group");
                bob.Tap("Study group");

                alice.Do("offline");
                // Sending while offline must not fail silently: the app shows a toast.
                Assert.Contains("toast: No connection", alice.Send(Unique("J24 while offline")));

                alice.Do("online");
                Thread.Sleep(1500); // the app reconnects in the background, with nothing on screen to tell
                string text = Unique("J24 from bob");
                bob.Send(text);
                // Messages from others show with the sender's name before the text.
                alice.WaitFor("Row: Bob Jones | " + text);

                string reply = Unique("J24 from alice");
                alice.Send(reply);
                bob.WaitFor(reply);
            }
        }
    }
}
