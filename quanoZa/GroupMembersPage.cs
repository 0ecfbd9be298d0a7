/*
 * Shows the members of a group or chat as a list bound to the view model's GroupMembers. What a
 * tap does depends on the member and on whether anything has subscribed to OnUserSelected. With no
 * subscriber, tapping a group unit loads that unit's users and opens a nested members page, and
 * tapping another user opens a chat through the contacts view model. With a subscriber, the page
 * acts as a picker: it hands the tapped member to the subscriber and then removes that member from
 * the view model.
 */
using System;
using System.Collections.Generic;
using quanoZa.ViewModels;
using Xamarin.Forms;
using quanoZa.Controls;
using quanoZa.Models;
using quanoZa.Helpers;
using Acr.UserDialogs;
using System.Net.Http;
using quanoZa.Services;

namespace quanoZa
{
    public class GroupMembersPage : ContentPage
    {
        /// <summary>
        /// Also the binding context, so the list's GroupMembers binding resolves against it.
        /// </summary>
        public ChatViewModel ViewModel;
        private ChatsListViewModel _contacts;
        private ChatListView groupMembers;

        /// <summary>
        /// When set, this event turns taps into selection instead of navigation.
        /// </summary>
        public event EventHandler<Chat> OnUserSelected;

        public GroupMembersPage(ChatsListViewModel contacts, ChatViewModel group)
        {
            _contacts = contacts;
            ViewModel = group;
            Init();
        }

        private void Init()
        {
            BindingContext = this.ViewModel;

            // A GroupUnit chat gets the title "Group members"; every other kind gets "Chat
            // members".
            if (ViewModel.Chat.Kind.Equals(ContactKind.GroupUnit))
            {
                this.Title = "Group members";
            }
            else
            {
                this.Title = "Chat members";
            }

            groupMembers = new ChatListView
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                RowHeight = 40,
                SeparatorVisibility = SeparatorVisibility.None,
            };

            groupMembers.SetBinding(ChatListView.ItemsSourceProperty, new Binding("GroupMembers"));

            groupMembers.ItemTapped += OnItemTapped;

            groupMembers.ItemTemplate = new DataTemplate(typeof(UserViewCell));

            var stackLayout = new StackLayout();
            stackLayout.Children.Add(groupMembers);

            Content = stackLayout;
        }

        async void OnItemTapped(object sender, ItemTappedEventArgs e)
        {
            var chat = (Chat)e.Item;

            if (OnUserSelected == null)
            {
                if (chat.Kind.Equals(ContactKind.GroupUnit))
                {
                    // Reloads the tapped unit's users by its UserId and refills its Users list;
                    // when result.users is null, the list stays empty.
                    var result = await DependencyService.Get<IChatServices>().GetUsersInGroupUnit(chat.UserId);

                    if (chat.Users == null)
                        chat.Users = new List<Chat>();
                    else
                        chat.Users.Clear();

                    if (result.users != null)
                        chat.Users.AddRange(result.users);

                    // The nested page has no OnUserSelected subscriber, so taps there navigate
                    // rather than select.
                    Navigation.PushAsync(new GroupMembersPage(ViewModel.ListViewModel, new ChatViewModel(chat)));
                }
                else if (!(chat.UserId.Equals(App.CurrentUser.Id)))
                {
                    _contacts.FoundChatExisting(chat);
                }
            }
            else
            {
                // The subscriber is notified before the member is removed from this page's view
                // model.
                OnUserSelected(this, chat);

                ViewModel.RemoveGroupMember(chat);
            }
        }
    }
}
