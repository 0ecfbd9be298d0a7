/*
 * Search screen whose controls all bind to a SearchListViewModel: a query entry, a button running
 * SearchCommand, and a result list fed from SearchResult. What a tapped result does depends on
 * whether a group chat was supplied. With GroupChat set, a tapped user is added to that group.
 * Without it, the user's chat is found through Contacts. A tapped group unit has its users loaded
 * and opens a GroupMembersPage. In group mode, SearchPage subscribes InviteUser to that page, so
 * members picked there are also added to the group.
 */
using quanoZa.Controls;
using quanoZa.Helpers;
using quanoZa.Models;
using quanoZa.Services;
using quanoZa.ViewModels;
using System.Collections.Generic;
using Xamarin.Forms;

namespace quanoZa
{
    public class SearchPage : ContentPage
    {
        /// <summary>
        /// Created by the field initialiser before either constructor body runs, so both can assign
        /// GroupChat and Contacts before Init.
        /// </summary>
        public SearchListViewModel ViewModel = new SearchListViewModel();
        
        public SearchPage(ChatsListViewModel contacts, ChatViewModel group)
        {
            ViewModel.GroupChat = group;
            ViewModel.Contacts = contacts;

            Init();
        }

        public SearchPage(ChatViewModel group)
        {
            ViewModel.GroupChat = group;

            Init();
        }

        private void Init()
        {
            // Gives the view model this page's navigation so its commands can push pages.
            ViewModel.Navigation = Navigation;
            BindingContext = ViewModel;

            this.Title = "Searching";

            var title = new Label();

            title.Margin = new Thickness(10, 10, 10, 10);

            // The label follows the query; typing "abc" shows "Searching query abc".
            title.SetBinding(Label.TextProperty, new Binding("SearchQuery", stringFormat: "Searching query {0}"));
            title.FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label));
            title.FontFamily = "HelveticaNeue-Light";
            title.FontAttributes = FontAttributes.Bold;

            var searchResult = new ChatListView
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                RowHeight = 60, 
                SeparatorVisibility = SeparatorVisibility.None,
            };

            searchResult.SetBinding(ChatListView.ItemsSourceProperty, new Binding("SearchResult"));
            
            searchResult.ItemTapped += OnItemTapped;

            searchResult.ItemTemplate = new DataTemplate(typeof(ChatViewCell));

            var searchQuery = new Entry
            {
                Keyboard = Keyboard.Default,
                Placeholder = "Type searching name",
            };

            // Two-way, so typed text is written back into SearchQuery and the label above updates
            // with it.
            searchQuery.SetBinding(Entry.TextProperty, "SearchQuery", BindingMode.TwoWay);

            var button = new Button {Text = "Search"};
            button.SetBinding(Button.CommandProperty, "SearchCommand");

            // Children stack top to bottom: title, results, entry, button.
            var stackLayout = new StackLayout();
            stackLayout.Children.Add(title);
            stackLayout.Children.Add(searchResult);
            stackLayout.Children.Add(searchQuery);
            stackLayout.Children.Add(button);

            Content = stackLayout;
        }

        async void OnItemTapped(object sender, ItemTappedEventArgs e)
        {
            // Result items are ChatViewModel instances, unlike the Chat items in GroupMembersPage.
            var chat = (ChatViewModel)e.Item;

            if (chat.Chat.Kind == ContactKind.GroupUnit)
            {
                // Loads the tapped unit's users by UserId and refills Users in place; a null
                // result.users leaves the list empty.
                var result = await DependencyService.Get<IChatServices>().GetUsersInGroupUnit(chat.Chat.UserId);

                if (chat != null)
                {
                    if (chat.Chat.Users == null)
                        chat.Chat.Users = new List<Chat>();
                    else
                        chat.Chat.Users.Clear();

                    if(result.users != null)
                        chat.Chat.Users.AddRange(result.users);

                    GroupMembersPage membersPage = new GroupMembersPage(ViewModel.Contacts, chat);

                    if(ViewModel.GroupChat != null)
                        membersPage.OnUserSelected += InviteUser;

                    Navigation.PushAsync(membersPage);
                }
            }
            else
            {
                // No group means plain search, so the tapped user's chat is found; otherwise the
                // user joins the group.
                if(ViewModel.GroupChat == null)
                {
                    ViewModel.Contacts.FoundChatExisting(chat);
                }
                else
                {
                    ViewModel.AddUserToGroup(chat);
                }
            }
        }

        /// <summary>
        /// Handles picks from GroupMembersPage by wrapping the Chat in a ChatViewModel, which
        /// AddUserToGroup takes.
        /// </summary>
        void InviteUser(object sender, Chat user)
        {
            if(ViewModel.GroupChat != null)
            {
                ViewModel.AddUserToGroup(new ChatViewModel(user));
            }
        }
    }
}
