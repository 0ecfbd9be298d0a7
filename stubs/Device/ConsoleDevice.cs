// The console device: a stand-in for the phone and its screen. It launches the head's MainLauncher activity as
// Android would (optionally with a SEND intent for a file: a share from another app), prints the shown page as
// plain text, every view that can be typed into, picked or tapped numbered, and runs typed commands on the Forms
// main thread, waiting each time until the app settles. One device a process: the app keeps its state in statics.
using System;
using System.Collections.Generic;
using Stopwatch = System.Diagnostics.Stopwatch;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;

using Android.App;
using Android.Content;
using FFImageLoading.Forms;
using FormsPlugin.Iconize;
using Gcm.Client;
using Plugin.Connectivity;
using WindowsAzure.Messaging;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace Stubs
{
    public class ConsoleDevice
    {
        #region Fields

        const string Help = "commands: tap N | type N text | pick N i|text | pull | back | answer D i|text | dismiss D"
            + " | push key=value ... | offline | online | show | quit";

        static readonly TimeSpan Quiet = TimeSpan.FromMilliseconds(400);
        static readonly TimeSpan Limit = TimeSpan.FromSeconds(15);

        readonly Activity _activity;
        readonly string _dataDir;
        Render _shown = new Render();

        #endregion

        #region Launch

        ConsoleDevice(Activity activity, string dataDir)
        {
            _activity = activity;
            _dataDir = dataDir;
        }

        /// <summary>
        /// Starts the device on its own data folder and launches the app; with shareFile, as a share of that file.
        /// </summary>
        public static ConsoleDevice Launch(string dataDir, string shareFile = null)
        {
            string data = Path.GetFullPath(dataDir);
            Directory.CreateDirectory(data);
            // SpecialFolder.Personal is read at each call: on .NET 8+ for Linux it is the XDG documents folder,
            // else $HOME/Documents, and "" while that is missing. Both point at the device's data folder.
            Environment.SetEnvironmentVariable("HOME", data);
            Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", data);

            // The launcher is picked by ActivityAttribute.MainLauncher in the quanoZa.Droid
            // assembly, not from a manifest's launcher intent filter as on Android.
            Type launcher = Assembly.Load("quanoZa.Droid").GetTypes()
                .First(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);

            var intent = new Intent(Intent.ActionMain);
            if (shareFile != null)
            {
                var uri = Android.Net.Uri.FromFile(new Java.IO.File(shareFile));
                intent = new Intent(Intent.ActionSend);
                intent.ClipData = ClipData.NewRawUri(string.Empty, uri);
                intent.PutExtra(Intent.ExtraStream, uri);
            }

            Activity activity = null;
            OnMain(() =>
            {
                activity = (Activity)Activator.CreateInstance(launcher);
                activity.Intent = intent;
                activity.PerformCreate(null);
                activity.PerformResume();
            });
            return new ConsoleDevice(activity, data);
        }

        public void Quit()
        {
            OnMain(() => _activity.PerformPause());
        }

        static void OnMain(Action action)
        {
            Device.InvokeOnMainThreadAsync(action).GetAwaiter().GetResult();
        }

        #endregion

        #region Commands

        /// <summary>Runs one command line and returns the screen once the app has settled.</summary>
        public string Run(string command)
        {
            string[] words = command.Trim().Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            string verb = words.Length > 0 ? words[0].ToLowerInvariant() : string.Empty;
            string arg = words.Length > 1 ? words[1] : null;
            string text = words.Length > 2 ? words[2] : string.Empty;
            string rest = command.Trim().Length > verb.Length ? command.Trim().Substring(verb.Length).Trim() : string.Empty;
            string note = string.Empty;

            try
            {
                switch (verb)
                {
                    case "tap":
                        var tap = TargetAt(arg, t => t.Tap, "tapped");
                        OnMain(tap.Tap);
                        break;
                    case "type":
                        var entry = TargetAt(arg, t => t.Type, "typed into");
                        OnMain(() => entry.Type(text));
                        break;
                    case "pick":
                        var picker = TargetAt(arg, t => t.Pick, "picked from");
                        OnMain(() => picker.Pick(text));
                        break;
                    case "pull":
                        var list = _shown.PullList ?? throw new InvalidOperationException("no list to pull on this screen");
                        OnMain(() => list.BeginRefresh());
                        break;
                    case "back":
                        OnMain(() => note = Back());
                        break;
                    case "answer":
                        var dialog = DialogAt(arg);
                        bool isNumber = int.TryParse(text, out int choice) && choice >= 1 && choice <= dialog.Choices.Count;
                        OnMain(() =>
                        {
                            if (isNumber && dialog.Kind != "photo" && dialog.Kind != "file")
                                dialog.Answer(choice - 1);
                            else
                                dialog.Answer(text);
                        });
                        break;
                    case "dismiss":
                        var shown = DialogAt(arg);
                        OnMain(() => shown.Dismiss());
                        break;
                    case "push":
                        GcmServiceBase.DeliverMessage(PushIntent(rest));
                        break;
                    case "offline":
                    case "online":
                        OnMain(() => CrossConnectivity.SetConnected(verb == "online"));
                        break;
                    case "show":
                        return Screen() + Info();
                    default:
                        return Help + Environment.NewLine;
                }
            }
            catch (Exception e)
            {
                note = "! " + (e is TargetInvocationException && e.InnerException != null ? e.InnerException.Message : e.Message);
            }

            string screen = Screen();
            return note.Length == 0 ? screen : note + Environment.NewLine + screen;
        }

        /// <summary>The numbered view on the last screen, if it takes this action and is enabled.</summary>
        Target TargetAt(string number, Func<Target, object> action, string done)
        {
            if (!int.TryParse(number, out int n) || n < 1 || n > _shown.Targets.Count)
                throw new InvalidOperationException("no [" + number + "] on this screen");
            var target = _shown.Targets[n - 1];
            if (action(target) == null)
                throw new InvalidOperationException("[" + number + "] can't be " + done);
            if (!target.Enabled)
                throw new InvalidOperationException("[" + number + "] is disabled");
            return target;
        }

        static Dialog DialogAt(string number)
        {
            var dialogs = Stubs.Screen.Dialogs;
            if (!int.TryParse(number, out int d) || d < 1 || d > dialogs.Count)
                throw new InvalidOperationException("no dialog " + number);
            return dialogs[d - 1];
        }

        /// <summary>Android's back key: the shown navigation stack pops, else the top modal page closes.</summary>
        static string Back()
        {
            // Pages' OnBackButtonPressed overrides are not asked, and at the first page the app
            // stays open with a note, where Android would finish the activity.
            var app = Xamarin.Forms.Application.Current;
            var modal = app.MainPage.Navigation.ModalStack;
            Page top = modal.Count > 0 ? modal[modal.Count - 1] : app.MainPage;
            if (top is NavigationPage nav && nav.Navigation.NavigationStack.Count > 1)
                nav.Navigation.PopAsync();
            else if (modal.Count > 0)
                app.MainPage.Navigation.PopModalAsync();
            else
                return "! at the first page: nothing to go back to";
            return string.Empty;
        }

        /// <summary>A GCM push: key=value pairs as the intent's extras (a word without '=' goes on the value before).</summary>
        static Intent PushIntent(string pairs)
        {
            var extras = new List<KeyValuePair<string, string>>();
            foreach (string word in pairs.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = word.IndexOf('=');
                if (eq > 0)
                    extras.Add(new KeyValuePair<string, string>(word.Substring(0, eq), word.Substring(eq + 1)));
                else if (extras.Count > 0)
                    extras[extras.Count - 1] = new KeyValuePair<string, string>(extras[extras.Count - 1].Key, extras[extras.Count - 1].Value + " " + word);
            }
            var intent = new Intent("com.google.android.c2dm.intent.RECEIVE");
            foreach (var extra in extras)
                intent.PutExtra(extra.Key, extra.Value);
            return intent;
        }

        string Info()
        {
            var info = new StringBuilder();
            info.AppendLine("-- device: data " + _dataDir + ", network " + (CrossConnectivity.Current.IsConnected ? "on" : "off"));
            info.AppendLine("-- gcm registration id: " + GcmClient.RegistrationId);
            foreach (var registration in NotificationHub.Registrations)
                info.AppendLine("-- hub registration: " + registration);
            foreach (string line in Android.Util.Log.Tail(8))
                info.AppendLine("-- log " + line);
            return info.ToString();
        }

        #endregion

        #region Screen

        /// <summary>The screen once the app has settled: the main thread idle, the push service idle, nothing busy,
        /// and no change for 400 ms (at most 15 s).</summary>
        public string Screen()
        {
            var clock = Stopwatch.StartNew();
            TimeSpan changed = TimeSpan.Zero;
            Render last = null;
            while (true)
            {
                Render now;
                try
                {
                    now = Device.InvokeOnMainThreadAsync(() => Draw()).GetAwaiter().GetResult();
                }
                catch (InvalidOperationException)
                {
                    now = last; // a list changed under the walk: look again
                }
                bool idle = Device.IsMainThreadIdle && GcmServiceBase.IsIdle && now != null && !now.Busy;
                if (now != null && (last == null || now.Text.ToString() != last.Text.ToString()))
                {
                    last = now;
                    changed = clock.Elapsed;
                }
                else if (idle && clock.Elapsed - changed >= Quiet)
                    break;
                if (clock.Elapsed >= Limit && last != null)
                    break;
                Thread.Sleep(50);
            }
            _shown = last;
            return last.Text.ToString();
        }

        sealed class Target
        {
            public Action Tap;
            public Action<string> Type;
            public Action<string> Pick;
            public bool Enabled = true;
        }

        sealed class Render
        {
            public readonly StringBuilder Text = new StringBuilder();
            public readonly List<Target> Targets = new List<Target>();
            public ListView PullList;
            public bool Busy;
            public string LastLabel;

            public int Add(Target target)
            {
                Targets.Add(target);
                return Targets.Count;
            }

            public void Line(string line) => Text.AppendLine(line);
        }

        static Render Draw()
        {
            var r = new Render();
            var app = FormsAppCompatActivity.LoadedApplication ?? Xamarin.Forms.Application.Current;
            Page page = app?.MainPage;
            if (page != null)
            {
                var modal = page.Navigation.ModalStack;
                if (modal.Count > 0)
                    page = modal[modal.Count - 1];
                while (page is NavigationPage nav && nav.CurrentPage != null)
                    page = nav.CurrentPage;
            }

            r.Line("== " + Flat(page?.Title) + " ==");
            if (page != null)
            {
                foreach (var item in page.ToolbarItems.ToList())
                {
                    string icon = (item as IconToolbarItem)?.Icon;
                    string label = string.Join(" ", new[] { string.IsNullOrEmpty(icon) ? null : "[" + icon + "]", Flat(item.Text) }
                        .Where(s => !string.IsNullOrEmpty(s)));
                    int n = r.Add(new Target { Tap = item.Activate });
                    r.Line("[" + n + "] " + (item.Order == ToolbarItemOrder.Secondary ? "Menu" : "Toolbar") + ": " + label);
                }
                if (page is ContentPage content)
                    Walk(r, content.Content, null);
            }

            var dialogs = Stubs.Screen.Dialogs;
            for (int i = 0; i < dialogs.Count; i++)
            {
                var d = dialogs[i];
                string line = "-- dialog " + (i + 1) + " " + d.Kind + (string.IsNullOrEmpty(d.Title) ? string.Empty : " \"" + Flat(d.Title) + "\"");
                if (!string.IsNullOrEmpty(d.Message))
                    line += ": " + Flat(d.Message);
                if (d.Choices.Count > 0)
                    line += "  choices: " + string.Join("  ", d.Choices.Select((c, j) => (j + 1) + ") " + c));
                r.Line(line);
            }
            return r;
        }

        /// <summary>
        /// Prints a view and what it holds, top to bottom; inside a list row (parts != null) the texts are
        /// collected for the row's line instead, tappable parts numbered inline.
        /// </summary>
        static void Walk(Render r, View view, List<string> parts)
        {
            if (view == null || !view.IsVisible)
                return;
            var tap = view.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault();

            switch (view)
            {
                case ListView list:
                    DrawList(r, list);
                    return;
                case Entry entry:
                    string name = !string.IsNullOrEmpty(entry.Placeholder) ? entry.Placeholder : r.LastLabel;
                    string shown = entry.IsPassword ? new string('*', entry.Text?.Length ?? 0) : Flat(entry.Text);
                    // The whole text is set at once and Completed is raised right after, where a
                    // phone keyboard changes the text key by key and raises Completed only on its
                    // done key.
                    int e = r.Add(new Target { Type = text => { entry.Text = text; entry.SendCompleted(); }, Enabled = entry.IsEnabled });
                    Put(r, parts, "[" + e + "] Entry " + name + ":" + (string.IsNullOrEmpty(shown) ? string.Empty : " " + shown) + Disabled(entry));
                    return;
                case Picker picker:
                    string selected = picker.SelectedIndex >= 0 ? picker.Items[picker.SelectedIndex] : "(none)";
                    string items = string.Join(" | ", picker.Items.Select((s, i) => i + ") " + s));
                    // A number is used as the index; other text is looked up among the items, and
                    // text matching none sets -1, leaving nothing selected, which a phone's picker
                    // dialog can't do.
                    int p = r.Add(new Target { Pick = text => picker.SelectedIndex = int.TryParse(text, out int i) ? i : picker.Items.IndexOf(text), Enabled = picker.IsEnabled });
                    Put(r, parts, "[" + p + "] Picker " + r.LastLabel + ": " + selected + "  items: " + items + Disabled(picker));
                    return;
                case Button button:
                    string caption = button is IconButton ? "[" + button.Text + "]" : Flat(button.Text);
                    int b = r.Add(new Target { Tap = button.SendClicked, Enabled = button.IsEnabled });
                    Put(r, parts, "[" + b + "] Button " + caption + Disabled(button));
                    return;
                case Label label:
                    string labelText = Flat(label.FormattedText != null ? label.FormattedText.ToString() : label.Text);
                    if (tap != null)
                        Put(r, parts, "[" + r.Add(new Target { Tap = () => tap.SendTapped(label) }) + "] Link: " + labelText);
                    else if (!string.IsNullOrEmpty(labelText))
                    {
                        Put(r, parts, parts == null ? "Label: " + labelText : labelText);
                        r.LastLabel = labelText;
                    }
                    return;
                case IconImage icon:
                    Put(r, parts, Tappable(r, view, tap) + "[" + icon.Icon + "]");
                    return;
                case CachedImage _:
                case Image _:
                    Put(r, parts, Tappable(r, view, tap) + "[image]");
                    return;
                case ActivityIndicator indicator:
                    if (indicator.IsRunning)
                    {
                        r.Busy = true;
                        Put(r, parts, "(busy)");
                    }
                    return;
            }

            IEnumerable<View> children = view is Layout<View> layout ? layout.Children.ToList()
                : view is ContentView contentView ? new[] { contentView.Content }
                : Enumerable.Empty<View>();
            if (tap != null)
            {
                var inner = new List<string>();
                foreach (var child in children)
                    Walk(r, child, inner);
                Put(r, parts, "[" + r.Add(new Target { Tap = () => tap.SendTapped(view) }) + "] Tap: " + string.Join(" ", inner));
                return;
            }
            foreach (var child in children)
                Walk(r, child, parts);
        }

        static void DrawList(Render r, ListView list)
        {
            var cells = list.TemplatedItems;
            if (list.IsPullToRefreshEnabled && r.PullList == null)
                r.PullList = list;
            if (list.IsRefreshing)
                r.Busy = true;
            r.Line("    List: " + cells.Count + " rows" + (list.IsPullToRefreshEnabled ? ", pull to refresh" : string.Empty)
                + (list.IsRefreshing ? " (refreshing)" : string.Empty));
            foreach (var cell in cells)
            {
                object item = cell.BindingContext;
                int n = r.Add(new Target { Tap = () => list.NotifyItemTapped(item) });
                var parts = new List<string>();
                if (cell is ViewCell viewCell)
                    Walk(r, viewCell.View, parts);
                else
                    parts.Add(Flat(item?.ToString()));
                r.Line("[" + n + "] Row: " + string.Join(" | ", parts.Where(s => !string.IsNullOrEmpty(s))));
            }
        }

        static string Tappable(Render r, View view, TapGestureRecognizer tap)
        {
            return tap == null ? string.Empty : "[" + r.Add(new Target { Tap = () => tap.SendTapped(view) }) + "] ";
        }

        static void Put(Render r, List<string> parts, string text)
        {
            if (parts != null)
                parts.Add(text);
            else
                r.Line(System.Text.RegularExpressions.Regex.IsMatch(text, @"^\[\d+\] ") ? text : "    " + text);
        }

        static string Disabled(VisualElement element) => element.IsEnabled ? string.Empty : " (disabled)";

        /// <summary>One line: line breaks become spaces.</summary>
        static string Flat(string text)
        {
            return text == null ? string.Empty : string.Join(" ", text.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None)).Trim();
        }

        #endregion
    }
}
