// Helpers for BackendTests: one signed-in user of the app's own ChatServices, with the hub's calls to the client
// collected so a test can wait for them. The backend replacement (stubs/Backend) must already be running at
// QUANOZA_BACKEND_URL, and SSL_CERT_FILE must name its certificate (stubs/Backend/cert.sh), before the tests start.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using quanoZa.Helpers;
using quanoZa.Models;
using quanoZa.Services;
using Xunit;

namespace quanoZa.Tests
{
    /// <summary>
    /// Hub callbacks arrive on the connection's threads while the test thread waits. Every event
    /// goes into one locked list until a Wait takes it.
    /// </summary>
    public sealed class BackendClient : IDisposable
    {
        readonly List<(string Name, object Arg)> events = new List<(string, object)>();

        public ChatServices Svc { get; }
        public AuthDTO Auth { get; private set; }
        public string Id => Auth.Guid;
        public ContactsInfoResponseDTO Contacts { get; private set; }

        BackendClient()
        {
            Svc = new ChatServices();
            Svc.OnMessageReceived += (s, e) => Add("message", e);
            Svc.OnConnected += (s, e) => Add("connected", e);
            Svc.OnGetThreadHistoryResponse += (s, e) => Add("history", e);
            // Both history answers are kept under one name, so a test need not know which one
            // came.
            Svc.OnGetThreadHistoryAppendResponse += (s, e) => Add("history", e);
            Svc.OnNewUserConnected += (s, e) => Add("userConnected", e);
            Svc.OnUserDisconnected += (s, e) => Add("userDisconnected", e);
            Svc.OnNewThreadStarted += (s, e) => Add("threadStarted", e);
            Svc.OnSearchResponse += (s, e) => Add("search", e);
            Svc.OnNewThreadCreated += (s, e) => Add("threadCreated", e);
            Svc.OnGetUsersInGroupThreadResponse += (s, e) => Add("groupUsers", e);
            Svc.OnError += (s, e) => Add("error", e);
        }

        void Add(string name, object arg)
        {
            lock (events) events.Add((name, arg));
        }

        /// <summary>Waits for (and takes) the first call of that name that matches.</summary>
        public T Wait<T>(string name, Func<T, bool> match = null, int seconds = 15)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < until)
            {
                lock (events)
                {
                    // Only the first event with this name, an argument of type T, and a match
                    // (when one is given) is taken and removed. A null argument never matches, and
                    // later events of the same name stay for the next Wait.
                    int i = events.FindIndex(e => e.Name == name && e.Arg is T t && (match == null || match(t)));
                    if (i >= 0)
                    {
                        var arg = (T)events[i].Arg;
                        events.RemoveAt(i);
                        return arg;
                    }
                }
                // The list is polled every 50 ms until the deadline, then TimeoutException is
                // thrown.
                Thread.Sleep(50);
            }
            throw new TimeoutException("No " + name + " from the backend");
        }

        /// <summary>Makes the app's current user this one, as LoginPage and the settings would.</summary>
        public void BecomeCurrent(string login, string password, int domain)
        {
            // Before Auth is set, the Id is null.
            App.CurrentUser.Id = Auth?.Guid;
            App.CurrentUser.Login = login;
            App.CurrentUser.Password = password;
            App.CurrentUser.Domain = new ChatDomain { DomainID = domain };
        }

        /// <summary>Logs in through ChatServices.Login, then connects as ChatServices.Connect does (connectMobile).</summary>
        public static async Task<BackendClient> SignIn(string login, string password, int domain = 1)
        {
            BackendEnv.Init();
            var c = new BackendClient();
            c.Auth = await c.Svc.Login(new User { Login = login, Password = password, Domain = new ChatDomain { DomainID = domain } });
            Assert.True(c.Auth != null && c.Auth.State == AuthState.Success, "login of " + login);
            // Connect reads App.CurrentUser, so the login token goes where the password would.
            c.BecomeCurrent(login, c.Auth.Token, domain);
            await c.Svc.Connect();
            // The first "connected" event carries the contact list for this user.
            c.Contacts = c.Wait<ContactsInfoResponseDTO>("connected");
            return c;
        }

        public void Dispose()
        {
            Svc.Disconnect();
        }
    }

    public static class BackendEnv
    {
        static bool done;

        public static void Init()
        {
            if (done) return;
            Assert.False(string.IsNullOrEmpty(Environment.GetEnvironmentVariable("QUANOZA_BACKEND_URL")),
                "Start stubs/Backend and set QUANOZA_BACKEND_URL (and SSL_CERT_FILE) before the tests");
            // A path is only chosen when none is set and no database is open yet, so one already
            // in use is not replaced.
            if (App.database == null && string.IsNullOrEmpty(App.DBPath))
            {
                App.DBPath = Path.Combine(Path.GetTempPath(), "quanoZa-backend-tests", Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(App.DBPath);
            }
            App.IsUserLoggedIn = false;   // no reconnect-time connectMobile from ChatServices behind the tests' back
            done = true;
        }

        /// <summary>
        /// The prefix plus 8 hex digits, so "u" gives something like "u0a1b2c3d".
        /// </summary>
        public static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N").Substring(0, 8);
    }
}
