// Stand-in for Xamarin.Forms (application, pages and navigation): Application with MainPage and the modal stack,
// Page with toolbar items, DisplayAlert / DisplayActionSheet (shown as Stubs.Screen dialogs) and OnAppearing /
// OnDisappearing as pages come and go, ContentPage, NavigationPage with its stack, INavigation, MenuItem, ToolbarItem.
// Page.Navigation is a proxy: it finds the page's NavigationPage when it is used, so it can be fetched early.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Stubs;

namespace Xamarin.Forms
{
    public interface INavigation
    {
        IReadOnlyList<Page> NavigationStack { get; }
        IReadOnlyList<Page> ModalStack { get; }
        void InsertPageBefore(Page page, Page before);
        Task<Page> PopAsync();
        Task<Page> PopModalAsync();
        Task<Page> PopModalAsync(bool animated);
        Task PushAsync(Page page);
        Task PushModalAsync(Page page);
    }

    public class Application : Element
    {
        readonly List<Page> modalStack = new List<Page>();
        Page mainPage;

        public Application()
        {
            Current = this;
        }

        public static Application Current { get; set; }

        // Setting it replaces the whole screen: open modal pages go, the new page appears.
        public Page MainPage
        {
            get { return mainPage; }
            // A null page is stored here and leaves nothing shown, while Xamarin.Forms throws
            // ArgumentNullException when MainPage is set to null.
            set
            {
                var old = ShownPage;
                lock (modalStack)
                {
                    modalStack.Clear();
                    mainPage = value;
                }
                Adopt(value);
                if (old != null && old != value)
                {
                    old.SendDisappearing();
                }
                if (value != null)
                {
                    value.SendAppearing();
                }
            }
        }

        internal IReadOnlyList<Page> ModalStack
        {
            get { lock (modalStack) return modalStack.ToArray(); }
        }

        // The page on top: the last modal page, else the main page.
        internal Page ShownPage
        {
            get { lock (modalStack) return modalStack.Count > 0 ? modalStack[modalStack.Count - 1] : mainPage; }
        }

        /// <summary>
        /// Nothing in this stub calls OnStart, OnSleep or OnResume, while in Xamarin.Forms the
        /// platform calls them as the app starts, goes to sleep and resumes.
        /// </summary>
        protected virtual void OnStart()
        {
        }

        protected virtual void OnSleep()
        {
        }

        protected virtual void OnResume()
        {
        }

        internal void PushModal(Page page)
        {
            var old = ShownPage;
            lock (modalStack) modalStack.Add(page);
            Adopt(page);
            if (old != null)
            {
                old.SendDisappearing();
            }
            page.SendAppearing();
        }

        internal Page PopModal()
        {
            Page popped;
            lock (modalStack)
            {
                if (modalStack.Count == 0)
                {
                    return null;
                }
                popped = modalStack[modalStack.Count - 1];
                modalStack.RemoveAt(modalStack.Count - 1);
            }
            popped.SendDisappearing();
            var shown = ShownPage;
            if (shown != null)
            {
                shown.SendAppearing();
            }
            return popped;
        }
    }

    public class Page : VisualElement
    {
        readonly ElementList<ToolbarItem> toolbarItems;

        public Page()
        {
            toolbarItems = new ElementList<ToolbarItem>(this);
            Navigation = new NavigationProxy(this);
        }

        public string Title { get; set; }

        public IList<ToolbarItem> ToolbarItems
        {
            get { return toolbarItems; }
        }

        public INavigation Navigation { get; }

        internal override IEnumerable<Element> LogicalChildren
        {
            get { return toolbarItems; }
        }

        public Task DisplayAlert(string title, string message, string cancel)
        {
            return Screen.Choose("alert", title, message, new[] { cancel });
        }

        public async Task<bool> DisplayAlert(string title, string message, string accept, string cancel)
        {
            return await Screen.Choose("alert", title, message, new[] { accept, cancel }) == 0;
        }

        // Choices: the buttons, then cancel, then destruction; dismissing it answers cancel.
        public async Task<string> DisplayActionSheet(string title, string cancel, string destruction, params string[] buttons)
        {
            var choices = (buttons ?? new string[0]).Concat(new[] { cancel, destruction }).Where(c => c != null).ToArray();
            var index = await Screen.Choose("actionsheet", title, null, choices);
            return index < 0 ? cancel : choices[index];
        }

        protected virtual void OnAppearing()
        {
        }

        protected virtual void OnDisappearing()
        {
        }

        internal virtual void SendAppearing()
        {
            OnAppearing();
        }

        internal virtual void SendDisappearing()
        {
            OnDisappearing();
        }
    }

    public class ContentPage : Page
    {
        View content;

        public View Content
        {
            get { return content; }
            set
            {
                content = value;
                Adopt(value);
            }
        }

        internal override IEnumerable<Element> LogicalChildren
        {
            get { return content == null ? base.LogicalChildren : base.LogicalChildren.Concat(new Element[] { content }); }
        }
    }

    public class NavigationPage : Page
    {
        readonly List<Page> stack = new List<Page>();

        public NavigationPage(Page root)
        {
            stack.Add(root);
            Adopt(root);
        }

        public Page CurrentPage
        {
            get { lock (stack) return stack.LastOrDefault(); }
        }

        internal IReadOnlyList<Page> Stack
        {
            get { lock (stack) return stack.ToArray(); }
        }

        // Pages come and go (appear) only while this navigation page is the one on screen.
        bool IsShown
        {
            get { return Application.Current == null || Application.Current.ShownPage == this; }
        }

        /// <summary>
        /// Only the current page hears of it here, so a NavigationPage's own OnAppearing and
        /// OnDisappearing never run in this stub, unlike Xamarin.Forms, which calls them on the
        /// navigation page as well as passing the event to CurrentPage.
        /// </summary>
        internal override void SendAppearing()
        {
            var current = CurrentPage;
            if (current != null)
            {
                current.SendAppearing();
            }
        }

        internal override void SendDisappearing()
        {
            var current = CurrentPage;
            if (current != null)
            {
                current.SendDisappearing();
            }
        }

        internal void Push(Page page)
        {
            var old = CurrentPage;
            lock (stack) stack.Add(page);
            Adopt(page);
            if (IsShown)
            {
                old.SendDisappearing();
                page.SendAppearing();
            }
        }

        internal Page Pop()
        {
            Page popped;
            lock (stack)
            {
                if (stack.Count < 2)
                {
                    return null;
                }
                popped = stack[stack.Count - 1];
                stack.RemoveAt(stack.Count - 1);
            }
            if (IsShown)
            {
                popped.SendDisappearing();
                CurrentPage.SendAppearing();
            }
            return popped;
        }

        /// <summary>
        /// A page already in the stack is inserted a second time here, while Xamarin.Forms throws
        /// ArgumentException for a page that is already in the navigation stack.
        /// </summary>
        internal void InsertBefore(Page page, Page before)
        {
            lock (stack)
            {
                var index = stack.IndexOf(before);
                if (index < 0)
                {
                    throw new ArgumentException("before must be in the navigation stack.", nameof(before));
                }
                stack.Insert(index, page);
            }
            Adopt(page);
        }
    }

    sealed class NavigationProxy : INavigation
    {
        readonly Page page;

        public NavigationProxy(Page page)
        {
            this.page = page;
        }

        public IReadOnlyList<Page> NavigationStack
        {
            get
            {
                var owner = Owner;
                return owner == null ? new Page[0] : owner.Stack;
            }
        }

        public IReadOnlyList<Page> ModalStack
        {
            get { return Application.Current == null ? new Page[0] : Application.Current.ModalStack; }
        }

        // The NavigationPage the page is in (or is), looked up at call time.
        NavigationPage Owner
        {
            get
            {
                for (Element element = page; element != null; element = element.Parent)
                {
                    var navigationPage = element as NavigationPage;
                    if (navigationPage != null)
                    {
                        return navigationPage;
                    }
                }
                return null;
            }
        }

        NavigationPage RequiredOwner
        {
            get
            {
                var owner = Owner;
                if (owner == null)
                {
                    throw new InvalidOperationException("PushAsync is not supported globally on Android, please use a NavigationPage.");
                }
                return owner;
            }
        }

        static Application App
        {
            get
            {
                if (Application.Current == null)
                {
                    throw new InvalidOperationException("There is no Application.Current for modal pages.");
                }
                return Application.Current;
            }
        }

        public void InsertPageBefore(Page page, Page before)
        {
            RequiredOwner.InsertBefore(page, before);
        }

        public Task<Page> PopAsync()
        {
            return Task.FromResult(RequiredOwner.Pop());
        }

        public Task<Page> PopModalAsync()
        {
            return Task.FromResult(App.PopModal());
        }

        /// <summary>
        /// The animated flag is ignored, because nothing is animated in this stub.
        /// </summary>
        public Task<Page> PopModalAsync(bool animated)
        {
            return PopModalAsync();
        }

        public Task PushAsync(Page page)
        {
            RequiredOwner.Push(page);
            return Task.CompletedTask;
        }

        public Task PushModalAsync(Page page)
        {
            App.PushModal(page);
            return Task.CompletedTask;
        }
    }

    public class MenuItem : Element
    {
        public static readonly BindableProperty TextProperty =
            BindableProperty.Create(nameof(Text), typeof(string), typeof(MenuItem));

        public static readonly BindableProperty CommandProperty =
            BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(MenuItem));

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        public ICommand Command
        {
            get { return (ICommand)GetValue(CommandProperty); }
            set { SetValue(CommandProperty, value); }
        }

        public event EventHandler Clicked;

        public void Activate()
        {
            Commands.Run(Command, null);
            Clicked?.Invoke(this, EventArgs.Empty);
        }
    }

    public class ToolbarItem : MenuItem
    {
        public ToolbarItemOrder Order { get; set; }
        public int Priority { get; set; }
    }
}
