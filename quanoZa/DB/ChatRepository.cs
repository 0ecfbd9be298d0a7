/*
 * Keeps contacts, messages and settings in one SQLite file through sqlite-net and creates the
 * three tables when constructed. Contacts are joined with messages to give each chat its latest
 * message. Messages are paged twelve at a time by MsgId and are merged or replaced by MsgId when
 * saved. Settings are name/value rows that are created on first read with default values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SQLite;
using System.IO;
using Xamarin.Forms;
using quanoZa.Services;

namespace quanoZa.DB
{
    public class ChatRepository
	{
		SQLiteConnection database;

		public ChatRepository (string filename)
		{
            // App.DBPath, when set, takes the place of the platform path service from
            // DependencyService.
            string databasePath = null;
            if (string.IsNullOrEmpty(App.DBPath))
            {
                databasePath = DependencyService.Get<ISQLite>().GetDatabasePath(filename);
            }
            else
            {
                databasePath = Path.Combine(App.DBPath, filename);
            }

			try {
				database = new SQLiteConnection (databasePath, false);
			} catch {
			}
			// CreateTable only adds a missing table or missing columns, so reopening an existing
			// file keeps its rows.
			database.CreateTable<Contact> ();
			database.CreateTable<Message> ();
			database.CreateTable<Settings> ();
		}

		public void DeleteAll()
		{
			database.DeleteAll<Message> ();
			database.DeleteAll<Contact> ();
		}

		public IEnumerable<Contact> GetContacts()
		{
            // The self-join keeps, for each contact, the message that has no higher MsgId: with
            // MsgIds 3, 5 and 9, only 9 finds no msg2 partner. Through the outer joins, contacts
            // without messages still appear, with empty last-message columns.
            return database.Query<Contact>("SELECT c._id, c.ChatId, c.Title, c.IsGroup, c.IsBot, c.IsBroadcast, msg1.MsgId as LastMsgID, msg1.MsgTime as LastMsgTime, msg1.Text as LastMsgText " +
                "FROM Contacts c LEFT OUTER JOIN Messages msg1 ON c.ChatId = msg1.ChatId " +
                "LEFT OUTER JOIN Messages msg2 ON c.ChatId = msg2.ChatId AND (msg1.MsgId < msg2.MsgId) WHERE msg2._id is NULL ORDER BY LastMsgTime DESC").ToList();
		}

        public Contact GetContact(string contactId)
		{
            return database.Table<Contact> ().Where (i => i.ChatId == contactId).FirstOrDefault ();
		}

		public int DeleteContact(int id)
		{
            return database.Delete<Contact> (id);
		}

        public int SaveContact(Contact item)
		{
            // A contact with the same ChatId only gets its Title changed; the other fields of item
            // are not stored.
            Contact c = GetContact(item.ChatId);
            if (c != null)
            {
                c.Title = item.Title;
                database.Update(c);
                return c.Id;
            }

			database.Insert (item);
			return item.Id;
		}

        public IEnumerable<Message> GetMessages(string chatId, int num = 0)
		{
            // num 0 means the newest page: the 12 highest MsgIds, re-sorted ascending. Any other
            // num gives the 12 below it, left in descending order.
            if (num == 0)
            {
                return database.Query<Message>("SELECT _id, ChatId, MsgId, FromUser, Text, MsgTime, IsSelfMsg FROM Messages WHERE ChatId = ? ORDER BY MsgId desc " +
                " LIMIT 12", chatId).OrderBy(i => i.MsgId).ToList(); 
            }
            else
            {
                return database.Query<Message>("SELECT _id, ChatId, MsgId, FromUser, Text, MsgTime, IsSelfMsg FROM Messages WHERE ChatId = ? and MsgId < ? " +
                    " ORDER BY MsgId desc " +
                    " LIMIT 12", chatId, num).ToList();
            }
		}

        /// <summary>
        /// MsgId is matched across all chats, and the first row found is returned.
        /// </summary>
        public Message GetMessage (int msgId)
		{
			return database.Table<Message> ().Where (i => i.MsgId == msgId ).FirstOrDefault ();
		}

		public int DeleteMessage(int id)
		{
			return database.Delete<Message> (id);
		}

        public int SaveMessage (Message item)
		{
            if (item.Id != 0)
			{
				database.Update (item);
                return item.Id;
			}
            else
                return database.Insert (item);
		}

        public int CreateOrUpdateMessage (Message item)
		{
			Message msg = GetMessage (item.MsgId);
            // For the same MsgId with different text, the new text is appended on a new line, so a
            // stored "Hi" and an incoming "there" become two lines. Identical text writes nothing
            // and returns the stored Id.
            if (msg != null && msg.Text != item.Text)
            {
                msg.Text += Environment.NewLine + item.Text;
                database.Update(msg);
                return msg.Id;
            }
            return msg != null ? msg.Id : database.Insert(item);
		}

		public int CreateOrRewriteMessage(Message item)
		{
			Message msg = GetMessage(item.MsgId);
			if (msg != null)
			{
				// Reuses the stored primary key, so Update overwrites every column of that row
				// with the values in item.
				item.Id = msg.Id;
				database.Update(item);
				return item.Id;
			}
			return database.Insert(item);
		}

		public Settings GetSettings(string name)
		{
			Settings s = database.Table <Settings>().Where(i => i.Name == name).FirstOrDefault();
			if (s == null)
			{
				// A missing name is inserted on first read; UserDomain defaults to "0" and every
				// other name to empty.
				s = new Settings() { Name = name, Value = name.Equals("UserDomain") ? "0" : string.Empty };
				database.Insert(s);
			}
			return s;
		}

        public List<Settings> GetSettingsAll()
        {
            List<Settings> list = database.Table<Settings>().ToList();
            // Fewer than eight rows means some of the eight known names may be missing. Each
            // absent name is inserted with an empty value, and the list is then read again so the
            // new Ids are included.
            if (list.Count < 8)
            {
                foreach (var name in new[] { "UserID", "UserLogin", "UserName", "UserEmail", "UserToken", "UserDomain", "ContactsHashTag", "PushDeviceToken" })
                {
                    if (!list.Any(s => s.Name == name))
                        SaveSettings(new Settings() { Name = name, Value = string.Empty });
                }

                list = database.Table<Settings>().ToList();
            }
            return list;
        }

		public void SaveSettings(Settings value)
		{
			if (value.Id == 0)
				database.Insert(value);
            else
                database.Update(value);
		}

		public void SaveSettings(string name, string value)
		{
			// Changes only an existing row; an unknown name updates nothing.
			database.Execute("UPDATE Settings SET Value = ? WHERE Name = ?", value, name);
		}

		public void ClearSettings()
		{
			// Blanks every value but keeps the rows, unlike DeleteSettings.
			database.Execute("UPDATE Settings SET Value = ?", string.Empty);
		}

        public void DeleteSettings()
        {
            database.Execute("DELETE FROM Settings");
        }
    }

}
