// Stand-in for the small Mono.Android / Java.Interop pieces the head names: Android.Util.Log (kept as an
// in-memory logcat), Android.Webkit.MimeTypeMap (a small table), Android.Graphics, Android.Runtime,
// Java.IO.File, Java.Lang.Double and the Android.Support.V4.App namespace (nothing of it is called).
using System;
using System.Collections.Generic;

namespace Android.Util
{
    public static class Log
    {
        static readonly List<string> _lines = new List<string>();

        /// <summary>The latest log lines, oldest first (the device's `show` prints them).</summary>
        internal static string[] Tail(int count)
        {
            lock (_lines)
                return _lines.GetRange(Math.Max(0, _lines.Count - count), Math.Min(count, _lines.Count)).ToArray();
        }

        static int Write(string level, string tag, string msg)
        {
            lock (_lines)
            {
                _lines.Add(DateTime.Now.ToString("HH:mm:ss") + " " + level + "/" + tag + ": " + msg);
                // Only the latest 500 lines stay, in memory; the real Log writes to the system
                // logcat.
                if (_lines.Count > 500)
                    _lines.RemoveAt(0);
            }
            return msg?.Length ?? 0;
        }

        public static int Verbose(string tag, string msg) => Write("V", tag, msg);

        public static int Info(string tag, string msg) => Write("I", tag, msg);

        public static int Warn(string tag, string msg) => Write("W", tag, msg);

        public static int Error(string tag, string msg) => Write("E", tag, msg);

        public static int Error(string tag, string format, params object[] args) => Write("E", tag, string.Format(format, args));
    }
}

namespace Android.Webkit
{
    public class MimeTypeMap
    {
        /// <summary>
        /// Sixteen fixed extensions; any other gives null here, though the real map knows far more.
        /// </summary>
        static readonly Dictionary<string, string> _types = new Dictionary<string, string>
        {
            ["txt"] = "text/plain", ["html"] = "text/html", ["csv"] = "text/csv", ["xml"] = "text/xml",
            ["jpg"] = "image/jpeg", ["jpeg"] = "image/jpeg", ["png"] = "image/png", ["gif"] = "image/gif",
            ["pdf"] = "application/pdf", ["zip"] = "application/zip", ["json"] = "application/json",
            ["doc"] = "application/msword", ["xls"] = "application/vnd.ms-excel",
            ["docx"] = "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
            ["mp3"] = "audio/mpeg", ["mp4"] = "video/mp4"
        };

        public static MimeTypeMap Singleton { get; } = new MimeTypeMap();

        public string GetMimeTypeFromExtension(string extension)
        {
            return extension != null && _types.TryGetValue(extension.ToLowerInvariant(), out var type) ? type : null;
        }
    }
}

namespace Android.Graphics
{
    public class Bitmap
    {
    }

    public static class BitmapFactory
    {
        /// <summary>
        /// Returns an empty Bitmap without reading the resource, unlike the real call, which
        /// decodes it.
        /// </summary>
        public static Bitmap DecodeResource(Android.Content.Res.Resources res, int id) => new Bitmap();
    }
}

namespace Android.Runtime
{
    public enum JniHandleOwnership
    {
        DoNotTransfer = 0,
        TransferLocalRef = 1,
        TransferGlobalRef = 2
    }
}

namespace Android.Support.V4.App
{
    // The head imports this namespace but calls nothing from it.
    internal static class Namespace
    {
    }
}

namespace Java.IO
{
    public class File
    {
        public File(string path)
        {
            AbsolutePath = System.IO.Path.GetFullPath(path);
        }

        public string AbsolutePath { get; }

        public bool IsFile => System.IO.File.Exists(AbsolutePath);

        public long Length() => IsFile ? new System.IO.FileInfo(AbsolutePath).Length : 0;
    }
}

namespace Java.Lang
{
    public sealed class Double
    {
        readonly double _value;

        public Double(double value)
        {
            _value = value;
        }

        /// <summary>
        /// Prints 1.0 as "1", where Java's Double.toString gives "1.0".
        /// </summary>
        public override string ToString() => _value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
}
