/*
 * Backs a contact search screen. The search command first filters the already loaded chats by
 * title. It then asks the chat service for a server search, whose answer arrives later through
 * OnSearchResponse and is appended to the same collection. When GroupChat is set, the command
 * instead searches for users who can join that group. Contacts must be assigned before a search
 * runs.
 */
using quanoZa.Helpers;
using quanoZa.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Xamarin.Forms;

namespace quanoZa.ViewModels
{
    public class SearchListViewModel : System.ComponentModel.INotifyPropertyChanged
    {
        private IChatServices _chatServices;

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        public INavigation Navigation { get; set; }

        public System.Collections.ObjectModel.ObservableCollection<ChatViewModel> SearchResult { get; set; }

        public ChatViewModel GroupChat;

        public ChatsListViewModel Contacts;

        public string _searchQuery = string.Empty;

        public SearchListViewModel()
        {
            SearchResult = new System.Collections.ObjectModel.ObservableCollection<ChatViewModel>();
            _chatServices = DependencyService.Get<IChatServices>();
            // The handler is never unsubscribed here; the chat service's ResetSubscriptions clears
            // it.
            _chatServices.OnSearchResponse += _chatServices_OnSearchResponse;
        }

        protected void OnPropertyChanged(string propName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propName));
            }
        }

        public string SearchQuery {
            get {
                return _searchQuery;
            }
            set {
                _searchQuery = value ?? string.Empty;
                OnPropertyChanged("SearchQuery");
            }
        }

        Command searchCommand;

        public Command SearchCommand => searchCommand ?? (searchCommand = new Command(ExecuteSearchCommand));
        private async void ExecuteSearchCommand()
        {
            // The normalised query is written back through the setter, so a bound field shows the
            // lowercased, trimmed text, and the same text is used for both the local and server
            // searches.
            SearchQuery = SearchQuery.ToLower().Trim();
            SearchResult.Clear();
            if (GroupChat == null)
            {
                foreach (var contact in Contacts.Chats.Where(c => c.Title.ToLower().Contains(SearchQuery)).ToList<ChatViewModel>())
                {
                    SearchResult.Add(contact);
                }
                OnPropertyChanged("SearchResult");
                await _chatServices.SearchConact(SearchQuery);
            }
            else
            {
                await _chatServices.SearchConactToJoinGroup(SearchQuery, GroupChat.ThreadId);
            }
        }

        private void _chatServices_OnSearchResponse(object sender, SearchResultDTO e)
        {
            // Responses that carry a context are ignored by this handler.
            if (string.IsNullOrEmpty(e.context))
            {
                foreach (var item in e.users)
                {
                    // Group units are always added; other users are added only if no loaded chat
                    // has the same Id, so local matches are not listed twice.
                    if (item.Kind == ContactKind.GroupUnit || Contacts.Chats.Where(c => c.Id == item.Id).Count() == 0)
                    {
                        SearchResult.Add(new ChatViewModel(item));
                    }
                }
                OnPropertyChanged("SearchResult");
            }
        }

        /// <summary>
        /// Does nothing unless GroupChat is set; the added user is then removed from the results.
        /// </summary>
        public void AddUserToGroup(ChatViewModel user)
        {
            if (GroupChat != null)
            {
                GroupChat.AddUserToGroup(user);
                SearchResult.Remove(user);
            }
        }
    }
}
