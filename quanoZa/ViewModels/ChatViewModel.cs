/*
 * Presents one conversation (private, group, broadcast or bot) to the views by wrapping a Chat
 * model, so that bound UI refreshes through change notifications whenever a forwarded property is
 * set. Messages are kept oldest-first. Older history is pushed onto the front and new messages are
 * appended at the end, with empty time-separator messages inserted where consecutive messages are
 * more than ten minutes apart. Outgoing text is shown locally first and then handed to the shared
 * ChatsListViewModel on a background task. Attachments are stored locally, uploaded to a URL
 * obtained from the REST service, and then sent as an ordinary message made of a key prefix and
 * JSON metadata. Navigation and ListViewModel must be assigned before the send, add-user and
 * leave-group commands are run.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using Acr.UserDialogs;
using quanoZa.Helpers;
using quanoZa.Models;
using Newtonsoft.Json;
using Plugin.Connectivity;
using Plugin.FilePicker;
using Plugin.Media;
using Plugin.Media.Abstractions;
using Xamarin.Forms;
using System.Text.RegularExpressions;

namespace quanoZa.ViewModels
{
	public class ChatViewModel : INotifyPropertyChanged
	{
		/// <summary>
		/// Backing field for ListViewModel; AddUserToThread, LeaveGroup and ToggleToAssignedThread
		/// read it directly.
		/// </summary>
		private ChatsListViewModel lvm;
		public event PropertyChangedEventHandler PropertyChanged;

		public Chat Chat { get; private set; }

		public ICommand AddUserToGroupCommand { get; protected set; }

		public ICommand GroupInfoCommand { get; protected set; }

		public ICommand UserInfoCommand { get; protected set; }

		public ICommand ToggleToAssignedThreadCommand { get; protected set; }

		public ICommand LeaveGroupCommand { get; protected set; }

		INavigation _navigation { get; set; }
		public INavigation Navigation { get { return _navigation; } set { _navigation = value; } }

		/// <summary>
		/// Index 0 holds the oldest entry; items flagged IsServiceMsg_Time are time separators
		/// rather than real messages.
		/// </summary>
		TrulyObservableCollection<ChatMessage> _messages = new TrulyObservableCollection<ChatMessage> ();

		/// <summary>
		/// Only creates an empty Chat; no commands are assigned, so the command properties stay
		/// null with this constructor.
		/// </summary>
		public ChatViewModel ()
		{
			Chat = new Chat ();
		}

		/// <summary>
		/// A group thread that has no ThreadId yet subscribes to OnNewThreadCreated so the ID can
		/// be filled in once the server reports the new thread; the handler unsubscribes itself.
		/// </summary>
		public ChatViewModel (Chat chat)
		{
			Chat = chat;
			AddUserToGroupCommand = new Command (AddUserToThread);
			GroupInfoCommand = new Command (ShowGroupInfo);
			UserInfoCommand = new Command (ShowUserInfo);
			ToggleToAssignedThreadCommand = new Command (ToggleToAssignedThread);
			LeaveGroupCommand = new Command (LeaveGroup);
			if (IsGroupChat && string.IsNullOrEmpty (ThreadId)) {
				if (Chat.Kind.Equals (ContactKind.GroupThread)) {
					DependencyService.Get<Services.IChatServices> ().OnNewThreadCreated += _chatServices_OnNewThreadCreated;
				}
			}
		}

		public ChatsListViewModel ListViewModel {
			get {
				return lvm;
			}
			set {
				if (lvm != value) {
					lvm = value;
					OnPropertyChanged ("ListViewModel");
				}
			}
		}

		public string ConnectionId {
			get { return Chat.ConnectionId; }
			set {
				Chat.ConnectionId = value;
				OnPropertyChanged ("ConnectionId");
			}
		}

		public string ThreadId {
			get { return Chat.ThreadId; }
			set {
				Chat.ThreadId = value;
				OnPropertyChanged ("ThreadId");
			}
		}

		public string UserId {
			get { return Chat.UserId; }
			set {
				Chat.UserId = value;
				OnPropertyChanged ("UserId");
			}
		}

		/// <summary>
		/// Key used for the local database and history requests: the thread ID for groups, the
		/// peer's user ID for private chats.
		/// </summary>
		public string Id {
			get {
				if (IsGroupChat) {
					return ThreadId;
				} else {
					return UserId;
				}
			}
		}

		public string UserLogin {
			get { return Chat.UserLogin; }
			set {
				Chat.UserLogin = value;
				OnPropertyChanged ("UserLogin");
			}
		}

		/// <summary>
		/// For private chats Title returns UserName, so Title listeners are also notified, but only
		/// while no explicit Chat.Title is set.
		/// </summary>
		public string UserName {
			get { return Chat.UserName; }
			set {
				Chat.UserName = value;
				OnPropertyChanged ("UserName");
				if (string.IsNullOrEmpty (Chat.Title)) {
					OnPropertyChanged ("Title");
				}
			}
		}

		public bool IsGroupChat {
			get { return Chat.IsGroup; }
		}

		public bool IsPrivateChat {
			get { return !Chat.IsGroup; }
		}

		public bool IsBroadcast {
			get { return Chat.IsBroadcast; }
		}

		public bool IsBot {
			get { return Chat.IsBot; }
		}

		public string UserStatus {
			get {
				if (IsOnline) {
					return "online";
				} else {
					return "offline";
				}
			}
		}

		/// <summary>
		/// The setter always writes Chat.Title, yet private chats display UserName, so setting
		/// Title there leaves the shown value unchanged.
		/// </summary>
		public string Title {
			get {
				if (IsGroupChat) {
					return Chat.Title;
				} else {
					return Chat.UserName;
				}
			}
			set {
				Chat.Title = value;
				OnPropertyChanged ("Title");
			}
		}

		/// <summary>
		/// IsUnreadMessages is derived from this value, so both notifications are raised together.
		/// </summary>
		public int PendingMsg {
			get { return Chat.PendingMsg; }
			set {
				Chat.PendingMsg = value;
				OnPropertyChanged ("PendingMsg");
				OnPropertyChanged ("IsUnreadMessages");
			}
		}

		public bool IsUnreadMessages {
			get { return PendingMsg > 0; }
		}

		public string Token {
			get { return Chat.Token; }
			set {
				Chat.Token = value;
				OnPropertyChanged ("Token");
			}
		}


		/// <summary>
		/// DateTime.MinValue means no message yet and yields an empty string; a message from today
		/// shows as "14:05", an earlier one as "03.11".
		/// </summary>
		public string LastMessageTimeStr {
			get {
				if (Chat.LastMessageTime.Equals (DateTime.MinValue)) {
					return string.Empty;
				} else if (DateTime.Today == Chat.LastMessageTime.Date) {
					return string.Format ("{0:HH:mm}", Chat.LastMessageTime);
				} else {
					return string.Format ("{0:dd.MM}", Chat.LastMessageTime);
				}
			}
		}

		public DateTime LastMessageTime {
			get { return Chat.LastMessageTime; }
			set {
				Chat.LastMessageTime = value;
				// Only the formatted string is announced, because views read the time through
				// LastMessageTimeStr.
				OnPropertyChanged ("LastMessageTimeStr");
			}
		}

		/// <summary>
		/// Builds the list preview: image and file payloads become placeholders, and multi-line
		/// text shows only its last line, e.g. "Hi" + NewLine + "there" previews as "there".
		/// </summary>
		public string LastMessageText {
			get {
				if (Chat.LastMessageText == null) {
					return string.Empty;
				} else if (Chat.LastMessageText.Contains (ChatMessageData.ImgKey)) {
					return "[Photo]";
				} else if (Chat.LastMessageText.Contains (ChatMessageData.BinaryKey)) {
					return "[File]";
				} else if (Chat.LastMessageText.Contains (System.Environment.NewLine)) {
					return (Regex.Split (Chat.LastMessageText, System.Environment.NewLine).ToList ()).Last ();
				} else {
					return Chat.LastMessageText;
				}
			}
			set {
				// Keeps only the text after the last "<br />", so "a<br />b" is stored as "b".
				if (value != null && value.Contains ("<br />")) {
					value =	value.Substring (value.LastIndexOf ("<br />") + "<br />".Length);
				}
				Chat.LastMessageText = value;
				OnPropertyChanged ("LastMessageText");
			}
		}

		public bool IsOnline {
			get { return Chat.IsOnline; }
			set {
				Chat.IsOnline = value;
				OnPropertyChanged ("IsOnline");
				OnPropertyChanged ("UserStatus");
			}
		}

		public bool IsValid {
			get { return true; }
		}

		public bool IsInit { get; set; }

		public bool IsGroupInfoRequested { get; set; }

		public bool IsHistoryRequested { get; set; }

		public TrulyObservableCollection<ChatMessage> Messages {
			get { return _messages; }
			set { _messages = value; OnPropertyChanged ("Messages"); }
		}

		/// <summary>
		/// Each read builds a fresh copy of Chat.Users, which is why RemoveGroupMember must raise
		/// GroupMembers for views to rebuild the list.
		/// </summary>
		public ObservableCollection<Chat> GroupMembers {
			get { return new ObservableCollection<Chat> (Chat.Users); }
		}

		public void RemoveGroupMember(Chat user)
		{
			// Removal relies on the Chat equality used by List.Remove.
			Chat.Users.Remove (user);
			OnPropertyChanged ("GroupMembers");
		}

		public string _newMessage = string.Empty;

		public string NewMessage {
			get { return _newMessage; }
			set {
				// Null is turned into an empty string, so the send path always sees a non-null
				// value.
				_newMessage = value == null ? string.Empty : value;
				OnPropertyChanged ("NewMessage");
			}
		}

		/// <summary>
		/// Loads an older batch. The leading separator is dropped first, and each message is pushed
		/// to the front, so the batch must arrive newest-first to end up in chronological order. A
		/// new separator stamped with the batch's last (oldest) time then goes on top. An empty
		/// batch makes Last() throw InvalidOperationException.
		/// </summary>
		public void InsertMessages(IEnumerable<ChatMessage> msgs)
		{
			if (Messages.Count > 0) {
				if (Messages.First ().IsServiceMsg_Time) {
					Messages.RemoveAt (0);
				}
			}
			foreach (var i in msgs) {
				InsertMessage (i);
			}
			var inserted_msg = new ChatMessage () {
				Time = msgs.Last ().Time,
				IsServiceMsg_Time = true,
				Message = string.Empty
			};
			Messages.Insert (0, inserted_msg);
			OnPropertyChanged ("Messages");
		}

		/// <summary>
		/// Same as the ChatMessage overload, after mapping each database row to a ChatMessage.
		/// </summary>
		public void InsertMessages(IEnumerable<DB.Message> msgs)
		{
			if (Messages.Count > 0) {
				if (Messages.First ().IsServiceMsg_Time) {
					Messages.RemoveAt (0);
				}
			}
			foreach (var i in msgs) {
				var msg = new ChatMessage () {
					ID = i.MsgId, FromUserName = i.FromUser, Message = i.Text, Time = i.MsgTime, SelfMsg = i.IsSelfMsg
				};
				InsertMessage (msg);
			}
			var inserted_msg = new ChatMessage () {
				Time = msgs.Last().MsgTime,
				IsServiceMsg_Time = true,
				Message = string.Empty
			};
			Messages.Insert (0, inserted_msg);
			OnPropertyChanged ("Messages");
		}

		/// <summary>
		/// Sets the thread fields, then pushes msg to the front. If msg is more than ten minutes
		/// older than the current front, a separator stamped with the front's time goes between
		/// them: with the front at 12:30 and msg at 12:15, 12:15 &lt; 12:20, so a 12:30 separator
		/// is placed first. No change notification is raised here; callers raise it.
		/// </summary>
		public void InsertMessage(ChatMessage msg)
		{
			msg.ThreadId = Chat.Id;
			msg.IsGroupThreadMsg = Chat.IsGroup;
			if (Messages.Count > 0) {
				if (Messages.First ().Time.AddMinutes (-10) > msg.Time) {
					var inserted_msg = new ChatMessage () {
						Time = Messages.First ().Time,
						IsServiceMsg_Time = true,
						Message = string.Empty
					};
					Messages.Insert (0, inserted_msg);
					Messages.Insert (0, msg);
				} else {
					Messages.Insert (0, msg);
				}
			} else {
				Messages.Insert (0, msg);
			}

		}

		/// <summary>
		/// Appends a message, preceded by a separator stamped with its own time when the list is
		/// empty or the gap exceeds ten minutes: last at 09:00 and new at 09:11 gives a 09:11
		/// separator.
		/// </summary>
		public void AddMessage(ChatMessage msg)
		{
			msg.ThreadId = Chat.Id;
			msg.IsGroupThreadMsg = Chat.IsGroup;
			if (Messages.Count == 0 || (Messages.Last ().Time.AddMinutes (10) < msg.Time)) {
				ChatMessage inserted_msg = new ChatMessage () {
					Time = msg.Time,
					IsServiceMsg_Time = true,
					Message = string.Empty
				};
				Messages.Add (inserted_msg);
			}
			Messages.Add (msg);
			OnPropertyChanged ("Messages");
		}

		/// <summary>
		/// lastId is taken once from the current last item. Higher IDs are appended, an equal ID
		/// updates the text of whatever is last at that moment, and lower IDs are ignored. An empty
		/// list makes Last() throw.
		/// </summary>
		public void AppendMessages(ChatMessage[] msgs)
		{
			var lastId = Messages.Last ().ID;
			foreach (var i in msgs) {
				if (i.ID > lastId) {
					AddMessage (i);
				} else if (i.ID == lastId) {
					if (!i.Message.Equals (Messages.Last ().Message)) {
						Messages.Last ().Message = i.Message;
					}
				}
			}
			OnPropertyChanged ("Messages");
		}

		/// <summary>
		/// Appends every database row without comparing IDs.
		/// </summary>
		public void AppendMessages(IEnumerable<DB.Message> msgs)
		{
			foreach (var i in msgs) {
				var msg = new ChatMessage (){ ID = i.MsgId, FromUserName = i.FromUser, Message = i.Text, Time = i.MsgTime, SelfMsg = i.IsSelfMsg };
				AddMessage (msg);
			}
			OnPropertyChanged ("Messages");
		}

		Command sendMessageCommand;

		public Command SendMessageCommand {
			get {
				return sendMessageCommand ?? (sendMessageCommand = new Command (ExecuteSendMessageCommand));
			}
		}

		/// <summary>
		/// Sends the bound input text and then clears the input box.
		/// </summary>
		void ExecuteSendMessageCommand ()
		{
			ExecuteSendMessageCommand (NewMessage);
			NewMessage = string.Empty;
		}

		/// <summary>
		/// Ignores null or whitespace-only text. When online, the message is echoed locally as a
		/// self message and the ChatPage on top of the stack is scrolled. The actual send then runs
		/// on a pool thread through ListViewModel. When offline, only a toast appears and nothing
		/// is added. Attachment flows reuse this method to send their key-plus-JSON payloads.
		/// </summary>
		async void ExecuteSendMessageCommand (string messageText)
		{
			if (!string.IsNullOrEmpty (messageText) && !string.IsNullOrWhiteSpace (messageText)) {
				if (CrossConnectivity.Current.IsConnected) {
					AddMessage (new ChatMessage () {
						Message = messageText,
						SelfMsg = true,
						Time = DateTime.Now
					});
					var chatPage = Navigation.NavigationStack.LastOrDefault () as ChatPage;
					chatPage.ScrollToLastMessageInvoke ();
					await Task.Run (() => {
						ListViewModel.SendMessage (messageText);
					});
				} else {
					UserDialogs.Instance.Toast ("No connection with server");
				}
			}
		}


		Command attachImageCommand;

		public Command AttachImageCommand {
			get {
				return attachImageCommand ?? (attachImageCommand = new Command (ExecuteAttachImageCommand));
			}
		}

		/// <summary>
		/// Image flow: pick a photo, check its size, save a local copy, obtain an upload URL,
		/// upload, and finally send ImgKey followed by the serialized metadata.
		/// </summary>
		async void ExecuteAttachImageCommand ()
		{
			MediaFile file = await CrossMedia.Current.PickPhotoAsync ();

			if (file == null)
				return;
			// Size in whole kilobytes by integer division, e.g. 1500 bytes gives 1, which is
			// compared against App.FileSizeLimit.
			long size = file.GetStream ().Length / 1024;
			if (size > App.FileSizeLimit) {
				UserDialogs.Instance.Alert ("Can't send file.\nLimit size of file attachment is " + App.FileSizeLimit + " Kb");
				return;
			}
			string url = string.Empty;
			// A GUID name keeps stored and uploaded files from colliding; the original file name
			// travels separately as title.
			string filename = Guid.NewGuid().ToString() + Path.GetExtension(file.Path).ToLower();
			var image_data = DependencyService.Get<Services.IStorage> ().GetMediaSize (file.GetStream ());
			image_data.name = filename;
			image_data.title = System.IO.Path.GetFileName (file.Path);
			image_data.size = size;
            
			DependencyService.Get<Services.IStorage> ().SaveFile (file.GetStream (), filename);

			var ws = DependencyService.Get<Services.IRestServices> ();
			// Groups address the upload by thread, private chats by the current user and the peer.
			if (IsGroupChat) {				
				url = ws.GetUploadUrl (filename, ThreadId, null, null).GetAwaiter ().GetResult ();
			} else {				
				url = ws.GetUploadUrl (filename, null, App.CurrentUser.Id, UserId).GetAwaiter ().GetResult ();
			}
			if (string.IsNullOrEmpty (url)) {
				UserDialogs.Instance.Toast ("No connection with server");
				return;
			}
			DependencyService.Get<Services.IRestServices> ().UploadFile (file.Path, url, file.GetStream ());
			string serializedData = JsonConvert.SerializeObject (image_data);
			string msg = string.Format ("{0} {1}", ChatMessageData.ImgKey, serializedData);
			ExecuteSendMessageCommand (msg);

		}

		Command attachFileCommand;

		public Command AttachFileCommand {
			get {
				return attachFileCommand ?? (attachFileCommand = new Command (ExecuteAttachFileCommand));
			}
		}

		async void ExecuteAttachFileCommand ()
		{
			// iOS goes straight to the photo picker, Android lets the user choose via an action
			// sheet, and other platforms do nothing. Choosing Cancel matches neither branch.
			switch (Device.RuntimePlatform) {
			case Device.iOS:
				AttachImageCommand.Execute (null);
				break;
			case Device.Android:
				var sheet = await Navigation.NavigationStack.Last ().DisplayActionSheet ("Choose an action", "Cancel", null, "Attach photo", "Attach file");
				if (sheet.Equals ("Attach photo")) {
					ExecuteAttachImageCommand ();
				}
				if (sheet.Equals ("Attach file")) {
					SelectAndAttachFile ();
				}
				break;
			
			default:
				break;
			}
		}

		/// <summary>
		/// File flow: the whole file is read into memory, saved under a GUID name, uploaded, and
		/// sent as BinaryKey plus JSON with its size in kilobytes. InvalidOperationException from
		/// the picker or later steps is caught and discarded.
		/// </summary>
		async void SelectAndAttachFile ()
		{
			try {
				var file = await CrossFilePicker.Current.PickFile ();
				if (file.FileName != null && !string.IsNullOrEmpty (file.FileName)) {
					var extension = Path.GetExtension (file.FileName);
					string filename = Guid.NewGuid ().ToString () + extension;
					Stream stream = new MemoryStream (file.DataArray);
					DependencyService.Get<Services.IStorage> ().SaveFile (stream, filename);

					string uploadUrl;
					if (IsGroupChat) {						
						// Id resolves to the thread ID here because the chat is a group.
						uploadUrl = DependencyService.Get<Services.IRestServices> ().GetUploadUrl (filename, Id, null, null).Result;
					} else {						
						uploadUrl = DependencyService.Get<Services.IRestServices> ().GetUploadUrl (filename, null, App.CurrentUser.Id, Id).Result;
					}
					if (string.IsNullOrEmpty (uploadUrl)) {
						UserDialogs.Instance.Toast ("No connection with server");
						return;
					}
					DependencyService.Get<Services.IRestServices> ().UploadFile (filename, uploadUrl, stream);
					var content = JsonConvert.SerializeObject (new ChatMessageDataBinary () { name = filename, title = file.FileName, size = (file.DataArray.Length / 1024) });
					var msg = string.Format ("{0} {1}", ChatMessageData.BinaryKey, content);
					ExecuteSendMessageCommand (msg);
				}
			} catch (System.InvalidOperationException e) {
				e.ToString ();
			}
		}

		/// <summary>
		/// Uploads a file supplied from outside the picker by a direct HTTP PUT. The x-ms-blob-type
		/// header is the one Azure Blob Storage uses for block blobs. The content type comes from
		/// the attachment, or is guessed from its name.
		/// </summary>
		public async void SendFile(FileAttachment inboundFile, string fileName)
		{
			string url = string.Empty;
			var ws = DependencyService.Get<Services.IRestServices> ();
			if (IsGroupChat) {				
				url = ws.GetUploadUrl (fileName, ThreadId, null, null).GetAwaiter ().GetResult ();
			} else {				
				url = ws.GetUploadUrl (fileName, null, App.CurrentUser.Id, UserId).GetAwaiter ().GetResult ();
			}
			if (string.IsNullOrEmpty (url)) {
				UserDialogs.Instance.Toast ("No connection with server");
				return;
			}

			var request = new HttpRequestMessage (HttpMethod.Put, url);
			request.Headers.Add ("api_auth", App.BackendToken);
			request.Headers.Add("x-ms-blob-type", "BlockBlob");

			request.Content = new StreamContent (inboundFile.Content);
			if (string.IsNullOrEmpty(inboundFile.MimeType)){
				request.Content.Headers.ContentType = new MediaTypeHeaderValue (MimeTypes.GetMimeType (inboundFile.Name));
			} else {
				request.Content.Headers.ContentType = new MediaTypeHeaderValue (inboundFile.MimeType);
			}
			using var httpClient = new HttpClient ();
			// On a successful response the file message is sent on the main thread. The source
			// stream is disposed and any temporary file deleted whatever the outcome.
			await httpClient.SendAsync (request).ContinueWith (task => {
				if (task.Status == TaskStatus.RanToCompletion && task.Result.IsSuccessStatusCode) {
					var content = JsonConvert.SerializeObject (new ChatMessageDataBinary () { name = fileName, title = inboundFile.Name, size = inboundFile.Size });
					var msg = string.Format ("{0} {1}", ChatMessageData.BinaryKey, content);
					Device.BeginInvokeOnMainThread (() => ExecuteSendMessageCommand (msg));
				}
				inboundFile.Content.Dispose(); // close it, just to be neat and avoid leaks
				if (!string.IsNullOrEmpty(inboundFile.Path))
					DependencyService.Get<Services.IStorage> ().DeleteFile (inboundFile.Path);
			});
		}


		/// <summary>
		/// Matches the new thread by title. On a match it takes the thread's ID, which raises
		/// ThreadId notifications, and unsubscribes so that only the first match applies.
		/// </summary>
		void _chatServices_OnNewThreadCreated (object sender, Chat e)
		{
			if (e.Title == Chat.Title) {
				ThreadId = e.ThreadId; 
				DependencyService.Get<Services.IChatServices> ().OnNewThreadCreated -= _chatServices_OnNewThreadCreated;
			}
		}

		/// <summary>
		/// Opens the user search page, passing both the list view model and this chat.
		/// </summary>
		public void AddUserToThread()
		{
			if (lvm.IsConnected) {
				Navigation.PushAsync (new SearchPage (lvm, this));
			} else {
				UserDialogs.Instance.Toast ("No connection with server");
			}
		}

		/// <summary>
		/// Does nothing for private chats.
		/// </summary>
		public void AddUserToGroup(ChatViewModel user)
		{
			if (IsGroupChat) {
				DependencyService.Get<Services.IChatServices> ().AddUserToGroupChat (ThreadId, user.UserId);
			}
		}

		bool _isRefreshing = false;

		public bool IsRefreshing {
			get {
				return _isRefreshing;
			}
			set {
				_isRefreshing = value;
				OnPropertyChanged ("IsRefreshing");
			}
		}

		/// <summary>
		/// Returns a new Command on every read; IsRefreshing brackets the refresh so the
		/// pull-to-refresh indicator stops afterwards.
		/// </summary>
		public ICommand RefreshCommand {
			get {
				return new Command (async () => {
					IsRefreshing = true;
					await RefreshData ();
					IsRefreshing = false;
				});
			}
		}

		/// <summary>
		/// Runs synchronously and returns a completed task. lastId is the ID of the oldest real
		/// message currently loaded. Older rows are read from the local database first. If any
		/// exist, they are inserted and the server is asked for history with the last row's MsgId
		/// in the third argument. Otherwise lastId is sent in the second argument and
		/// IsHistoryRequested stays true for the incoming server results. An empty list does
		/// nothing.
		/// </summary>
		Task RefreshData()
		{
			if (Messages.Count() > 0) {
				IsHistoryRequested = true;
				var lastId = Messages.Where(i => !i.IsServiceMsg_Time).First().ID;
				var messages = App.Database.GetMessages (Id, lastId);
				if (messages.Count () > 0) {
					InsertMessages (messages);
					IsHistoryRequested = false;
					var localId = messages.Last ().MsgId;
					DependencyService.Get<Services.IChatServices> ().RequestHistory (Id, 0, localId);
				} else {
					DependencyService.Get<Services.IChatServices> ().RequestHistory (Id, lastId, 0);
				}
			}
			return Task.FromResult ("");
		}



		/// <summary>
		/// Refreshes Chat.Users from the server, creating the list if it is null. The members page
		/// opens only if IsGroupInfoRequested is still true after the await, since another caller
		/// may clear it meanwhile.
		/// </summary>
		public async void ShowGroupInfo()
		{
			if (IsGroupChat) {
				IsGroupInfoRequested = true;
				var resp = await DependencyService.Get<Services.IChatServices> ().GetUsersInGroupThread (ThreadId);
				if (Chat.Users == null) {
					Chat.Users = new List<Chat> ();
				} else {
					Chat.Users.Clear ();
				}
				if (resp != null) {
					Chat.Users.AddRange (resp);
				}
				if (IsGroupInfoRequested) {
					Navigation.PushAsync (new GroupMembersPage (ListViewModel, this));
					IsGroupInfoRequested = false;
				}
			}
		}

		/// <summary>
		/// Private chats only; shows the contact's login and ChatDomain.DomainTitle on two lines,
		/// titled with the user name, without awaiting the alert.
		/// </summary>
		public async void ShowUserInfo()
		{
			if (!IsGroupChat) {
				var contactData = await DependencyService.Get<Services.IChatServices> ().GetContactDetailInfo (UserId);
				if (contactData != null) {
					var data = string.Format ("Login: {0}{1}University: {2}", contactData.UserLogin, System.Environment.NewLine, contactData.ChatDomain.DomainTitle);
					UserDialogs.Instance.AlertAsync (data, contactData.UserName);
				}
			}
		}

		/// <summary>
		/// Blocks on the lookup of the assigned thread, then asks the list view model to open it
		/// when one is found.
		/// </summary>
		public void ToggleToAssignedThread()
		{
			if (IsGroupChat) {
				var data = DependencyService.Get<Services.IChatServices> ().FindAssignedThread (ThreadId).GetAwaiter ().GetResult ();
				if (data != null) {
					lvm.FindAndOpenThread (data);
				}
			}
		}

		/// <summary>
		/// Requires a connection. The confirmation runs on the main thread, and on "Yes" the user
		/// is removed on the server before the page is popped and the chat leaves the list.
		/// </summary>
		public void LeaveGroup()
		{
			if (lvm.IsConnected) {
				if (IsGroupChat) {
					Device.BeginInvokeOnMainThread (async () => {
						var answer = await Navigation.NavigationStack.Last ().DisplayAlert ("Leave group chat", "Are you sure to leave this group?", "Yes", "No");
						if (answer) {
							await DependencyService.Get<Services.IChatServices> ().RemoveUserFromGroupThread (ThreadId);
							await Navigation.PopAsync ();
							ListViewModel.Chats.Remove (this);
						}
					});
				}
            }
			else {
				UserDialogs.Instance.Toast ("No connection with server");
			}
		}

		public void Broadcast()
		{
			
		}

		/// <summary>
		/// Raises PropertyChanged only when there are subscribers.
		/// </summary>
		protected void OnPropertyChanged (string propName)
		{
			if (PropertyChanged != null)
				PropertyChanged (this, new PropertyChangedEventArgs (propName));
		}
	}
}
