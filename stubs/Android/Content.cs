// Stand-in for Xamarin.Android's Android.Content, Android.Content.PM, Android.Content.Res, Android.OS, Android.Net,
// Android.Database and Android.Provider namespaces (Mono.Android): intents with their extras and clip data,
// bundles, URIs, and a content resolver that reads file:// URIs from the local file system.
using System;
using System.Collections.Generic;
using System.IO;

using Android.Content.Res;
using Android.Database;
using Android.OS;

namespace Android.Content
{
    public class Context
    {
        public ContentResolver ContentResolver { get; } = new ContentResolver();

        public Resources Resources { get; } = new Resources();
    }

    [Flags]
    public enum ActivityFlags
    {
        SingleTop = 0x20000000
    }

    public class Intent
    {
        public const string ActionMain = "android.intent.action.MAIN";
        public const string ActionSend = "android.intent.action.SEND";
        public const string CategoryDefault = "android.intent.category.DEFAULT";
        public const string ExtraStream = "android.intent.extra.STREAM";

        public Intent()
        {
        }

        public Intent(string action)
        {
            Action = action;
        }

        public Intent(Context packageContext, Type type)
        {
            Component = type;
        }

        public string Action { get; set; }

        public Type Component { get; private set; }

        public ActivityFlags Flags { get; private set; }

        public ClipData ClipData { get; set; }

        /// <summary>Null until an extra is put, as on Android.</summary>
        public Bundle Extras { get; private set; }

        public Intent AddFlags(ActivityFlags flags)
        {
            Flags |= flags;
            return this;
        }

        public Intent PutExtra(string name, string value) => Put(name, value);

        public Intent PutExtra(string name, Android.Net.Uri value) => Put(name, value);

        Intent Put(string name, object value)
        {
            (Extras ?? (Extras = new Bundle())).Put(name, value);
            return this;
        }
    }

    public class ClipData
    {
        readonly List<Item> _items = new List<Item>();

        public static ClipData NewRawUri(string label, Android.Net.Uri uri)
        {
            var clip = new ClipData();
            clip._items.Add(new Item(uri));
            return clip;
        }

        public Item GetItemAt(int index) => _items[index];

        public class Item
        {
            public Item(Android.Net.Uri uri)
            {
                Uri = uri;
            }

            public Android.Net.Uri Uri { get; }
        }
    }

    public class ContentResolver
    {
        /// <summary>One row: the file's display name, MIME type and size.</summary>
        public ICursor Query(Android.Net.Uri uri, string[] projection, string selection, string[] selectionArgs, string sortOrder)
        {
            var info = new FileInfo(uri.Path);
            string ext = info.Extension.TrimStart('.').ToLowerInvariant();
            return new FileCursor(new Dictionary<string, object>
            {
                [Android.Provider.MediaStore.MediaColumns.DisplayName] = info.Name,
                [Android.Provider.MediaStore.MediaColumns.Size] = info.Length,
                ["mime_type"] = Android.Webkit.MimeTypeMap.Singleton.GetMimeTypeFromExtension(ext)
            });
        }

        public Stream OpenInputStream(Android.Net.Uri uri) => File.OpenRead(uri.Path);

        class FileCursor : ICursor
        {
            readonly List<string> _columns;
            readonly List<object> _values;

            public FileCursor(Dictionary<string, object> row)
            {
                _columns = new List<string>(row.Keys);
                _values = new List<object>(row.Values);
            }

            public int GetColumnIndexOrThrow(string columnName)
            {
                int index = _columns.IndexOf(columnName);
                if (index < 0)
                    throw new ArgumentException("column '" + columnName + "' does not exist");
                return index;
            }

            /// <summary>
            /// Always true here, unlike Android, where MoveToFirst returns false for an empty
            /// cursor.
            /// </summary>
            public bool MoveToFirst() => true;

            public string GetString(int columnIndex) => _values[columnIndex]?.ToString();

            public long GetLong(int columnIndex) => Convert.ToInt64(_values[columnIndex]);

            /// <summary>
            /// Closing does nothing here; on Android it releases the cursor's resources.
            /// </summary>
            public void Close()
            {
            }
        }
    }
}

namespace Android.Content.PM
{
    public enum LaunchMode
    {
        Multiple = 0,
        SingleTop = 1
    }

    [Flags]
    public enum ConfigChanges
    {
        Orientation = 0x80,
        ScreenSize = 0x400
    }
}

namespace Android.Content.Res
{
    public class Resources
    {
    }
}

namespace Android.OS
{
    public class Bundle
    {
        readonly Dictionary<string, object> _map = new Dictionary<string, object>();

        public ICollection<string> KeySet() => _map.Keys;

        public object Get(string key) => _map.TryGetValue(key, out var value) ? value : null;

        public string GetString(string key) => Get(key) as string;

        public void PutString(string key, string value) => _map[key] = value;

        internal void Put(string key, object value) => _map[key] = value;
    }
}

namespace Android.Net
{
    public class Uri
    {
        readonly string _text;

        Uri(string text, string scheme, string path)
        {
            _text = text;
            Scheme = scheme;
            Path = path;
        }

        public string Scheme { get; }

        public string Path { get; }

        public string LastPathSegment
        {
            get
            {
                string trimmed = Path?.TrimEnd('/');
                return string.IsNullOrEmpty(trimmed) ? null : trimmed.Substring(trimmed.LastIndexOf('/') + 1);
            }
        }

        public static Uri FromFile(Java.IO.File file) => new Uri("file://" + file.AbsolutePath, "file", file.AbsolutePath);

        public override string ToString() => _text;
    }
}

namespace Android.Database
{
    public interface ICursor
    {
        int GetColumnIndexOrThrow(string columnName);
        bool MoveToFirst();
        string GetString(int columnIndex);
        long GetLong(int columnIndex);
        void Close();
    }
}

namespace Android.Provider
{
    public static class MediaStore
    {
        public static class MediaColumns
        {
            public const string DisplayName = "_display_name";
            public const string Size = "_size";
        }
    }
}
