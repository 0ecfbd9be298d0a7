using System;
using System.IO;

using quanoZa.Droid;
using quanoZa.Services;

[assembly: Xamarin.Forms.Dependency(typeof(SQLiteImplementation))]

namespace quanoZa.Droid
{
    /// <summary>
    /// Where the app's SQLite database lives: the app's own data folder, the one PushHandlerService hands
    /// to ChatServices.GetNewMessages.
    /// </summary>
    public class SQLiteImplementation
        : ISQLite
    {
        #region ISQLite

        public string GetDatabasePath()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.Personal);
        }

        /// <summary>
        /// Turns a bare file name such as "chats.db" into a path inside the personal folder, next
        /// to the Media folder.
        /// </summary>
        public string GetDatabasePath(string filename)
        {
            return Path.Combine(GetDatabasePath(), filename);
        }

        #endregion
    }
}
