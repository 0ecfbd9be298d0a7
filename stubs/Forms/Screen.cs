// Stand-in for the phone's dialogs (no package of its own): what Xamarin.Forms' DisplayAlert / DisplayActionSheet /
// Device.OpenUri and the plug-ins' dialogs, toasts, notifications and pickers put on screen. The console device and
// the tests read Screen.Dialogs and answer them; the answer completes what the app awaits.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Stubs
{
    public static class Screen
    {
        static readonly List<Dialog> dialogs = new List<Dialog>();

        public static event Action Changed;

        // Open dialogs, oldest first (a snapshot).
        public static IReadOnlyList<Dialog> Dialogs
        {
            get { lock (dialogs) return dialogs.ToArray(); }
        }

        internal static void Open(Dialog dialog)
        {
            lock (dialogs) dialogs.Add(dialog);
            RaiseChanged();
        }

        internal static bool Close(Dialog dialog)
        {
            bool removed;
            lock (dialogs) removed = dialogs.Remove(dialog);
            if (removed)
            {
                RaiseChanged();
            }
            return removed;
        }

        // A dialog whose answer is one of its choices: the task gets the chosen index, or -1 when dismissed.
        internal static Task<int> Choose(string kind, string title, string message, IEnumerable<string> choices)
        {
            var done = new TaskCompletionSource<int>();
            Open(new Dialog(kind, title, message, choices, i => done.TrySetResult(i), null, () => done.TrySetResult(-1)));
            return done.Task;
        }

        // A dialog answered with a text (a prompt's input, a picked file's path); null when dismissed or cancelled.
        internal static Task<string> AskText(string kind, string title, string message, IEnumerable<string> choices,
            Action<string> check = null)
        {
            var done = new TaskCompletionSource<string>();
            Open(new Dialog(kind, title, message, choices, i => done.TrySetResult(i == 0 ? "" : null),
                text => done.TrySetResult(text ?? ""), () => done.TrySetResult(null), check));
            return done.Task;
        }

        // Something shown until dismissed: toast, notification, browser.
        internal static Dialog Show(string kind, string title, string message)
        {
            var dialog = new Dialog(kind, title, message, null, null, null, null);
            Open(dialog);
            return dialog;
        }

        // What a photo or file picker accepts: a file that exists.
        internal static void RequireFile(string path)
        {
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("No file " + path, path);
            }
        }

        static void RaiseChanged()
        {
            Changed?.Invoke();
        }
    }

    public sealed class Dialog
    {
        readonly Action<int> onChoice;
        readonly Action<string> onText;
        readonly Action onDismiss;
        readonly Action<string> check;

        internal Dialog(string kind, string title, string message, IEnumerable<string> choices,
            Action<int> onChoice, Action<string> onText, Action onDismiss, Action<string> check = null)
        {
            this.check = check;
            Kind = kind;
            Title = title;
            Message = message;
            Choices = (choices ?? Enumerable.Empty<string>()).ToArray();
            this.onChoice = onChoice;
            this.onText = onText;
            this.onDismiss = onDismiss;
        }

        public string Kind { get; }
        public string Title { get; }
        public string Message { get; }
        public IReadOnlyList<string> Choices { get; }

        // A notification's id: showing another with the same id replaces it, as Android does.
        internal int Id { get; set; }

        public void Answer(int index)
        {
            if (index < 0 || index >= Choices.Count)
            {
                throw new ArgumentOutOfRangeException(nameof(index), "No choice " + index + " in this " + Kind + ".");
            }
            Close();
            onChoice?.Invoke(index);
        }

        // A prompt's text or a picked file's path; for other dialogs, the choice with that text.
        public void Answer(string text)
        {
            if (onText == null)
            {
                var index = Choices.ToList().FindIndex(c => string.Equals(c, text, StringComparison.OrdinalIgnoreCase));
                if (index < 0)
                {
                    throw new ArgumentException("No choice \"" + text + "\" in this " + Kind + ".", nameof(text));
                }
                Answer(index);
                return;
            }
            check?.Invoke(text);
            Close();
            onText(text);
        }

        public void Dismiss()
        {
            Close();
            onDismiss?.Invoke();
        }

        void Close()
        {
            if (!Screen.Close(this))
            {
                throw new InvalidOperationException("This " + Kind + " is no longer open.");
            }
        }

        public override string ToString()
        {
            return Kind + ": " + Title + " " + Message;
        }
    }
}
