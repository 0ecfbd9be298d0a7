// Stand-in for Acr.UserDialogs: UserDialogs.Instance with Toast, Alert, AlertAsync, ConfirmAsync, ActionSheet and
// PromptAsync, each shown as a Stubs.Screen dialog ("toast", "alert", "actionsheet", "prompt").
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Stubs;

namespace Acr.UserDialogs
{
    public class UserDialogs
    {
        UserDialogs()
        {
        }

        public static UserDialogs Instance { get; } = new UserDialogs();

        // The activity is not needed: dialogs go to the screen.
        public static void Init(object activity)
        {
        }

        public void Toast(string title)
        {
            // A toast here stays on Screen until a test or the console device dismisses it, unlike
            // the library's toast, which hides itself after a set time.
            Screen.Show("toast", null, title);
        }

        public void Alert(string message, string title = null, string okText = null)
        {
            AlertAsync(message, title, okText);
        }

        public Task AlertAsync(string message, string title = null, string okText = null)
        {
            return Screen.Choose("alert", title, message, new[] { okText ?? "Ok" });
        }

        public async Task<bool> ConfirmAsync(string message, string title = null, string okText = null, string cancelText = null)
        {
            return await Screen.Choose("alert", title, message, new[] { okText ?? "Ok", cancelText ?? "Cancel" }) == 0;
        }

        // Choices: the options, then cancel and destructive; the chosen one's action runs.
        public void ActionSheet(ActionSheetConfig config)
        {
            var options = config.Options.ToList();
            if (config.Cancel != null)
            {
                options.Add(config.Cancel);
            }
            var choosing = Screen.Choose("actionsheet", null, null, options.Select(o => o.Text));
            choosing.ContinueWith(t =>
            {
                var chosen = t.Result >= 0 ? options[t.Result] : config.Cancel;
                if (chosen != null && chosen.Action != null)
                {
                    chosen.Action();
                }
            }, TaskContinuationOptions.ExecuteSynchronously);
        }

        // Answer(text) is OK with that text; the second choice (or Dismiss) cancels.
        public async Task<PromptResult> PromptAsync(string message, string title = null, string okText = null, string cancelText = null)
        {
            var text = await Screen.AskText("prompt", title, message, new[] { okText ?? "Ok", cancelText ?? "Cancel" });
            return new PromptResult(text != null, text ?? "");
        }
    }

    sealed class ActionSheetOption
    {
        public ActionSheetOption(string text, Action action = null)
        {
            Text = text;
            Action = action;
        }

        public string Text { get; }
        public Action Action { get; }
    }

    public class ActionSheetConfig
    {
        internal List<ActionSheetOption> Options { get; } = new List<ActionSheetOption>();
        internal ActionSheetOption Cancel { get; private set; }

        public ActionSheetConfig Add(string text, Action action = null)
        {
            Options.Add(new ActionSheetOption(text, action));
            return this;
        }

        public ActionSheetConfig SetCancel(string text = null, Action action = null)
        {
            Cancel = new ActionSheetOption(text ?? "Cancel", action);
            return this;
        }
    }

    public class PromptResult
    {
        public PromptResult(bool ok, string text)
        {
            Ok = ok;
            Text = text;
        }

        public bool Ok { get; }
        public string Text { get; }
    }
}
