/*
 * Stores the app's media files in a "Media" folder under the app's personal data folder; it is
 * created on every path lookup, so callers can write to it at once. File names given to the
 * methods are relative to that folder. Downloads block until done, and their errors go through
 * Log, which appends to a log file in the same folder. GetMediaSize finds an image's width and
 * height by reading its header bytes, without decoding the picture.
 */
using System;
using System.IO;
using System.Net.Http;

using quanoZa.Droid;
using quanoZa.Helpers;
using quanoZa.Services;

[assembly: Xamarin.Forms.Dependency(typeof(StorageImplementation))]

namespace quanoZa.Droid
{
    /// <summary>
    /// The app's files on the device: photos and attachments in the media folder of the app's own data folder.
    /// </summary>
    public class StorageImplementation
        : IStorage
    {
        #region Fields

        const string MediaFolderName = "Media";
        /// <summary>
        /// The log file lives inside the media folder, so DeleteAll removes it along with the media
        /// files.
        /// </summary>
        const string LogFileName = "quanoZa.log";

        /// <summary>
        /// One HttpClient is shared by every instance and reused for each download, rather than one
        /// client per call.
        /// </summary>
        static readonly HttpClient _http = new HttpClient();
        /// <summary>
        /// Serializes appends from concurrent Log calls so that two entries are not written into
        /// each other.
        /// </summary>
        static readonly object _logLock = new object();

        #endregion

        #region Folders

        /// <summary>
        /// Directory.CreateDirectory does nothing when the folder already exists, so calling it on
        /// each lookup costs little and guarantees the folder is there.
        /// </summary>
        public string GetMediaPath()
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), MediaFolderName);
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// If fileName is an absolute path, Path.Combine returns it unchanged, so the media folder
        /// is bypassed.
        /// </summary>
        string MediaFile(string fileName)
        {
            return Path.Combine(GetMediaPath(), fileName);
        }

        #endregion

        #region Files

        /// <summary>
        /// Copies from the stream's current position to its end and overwrites any file of the same
        /// name. A seekable stream is put back where it was, so the caller can read it again, for
        /// example in GetMediaSize. A non-seekable stream is left at its end.
        /// </summary>
        public string SaveFile(Stream stream, string file)
        {
            string path = MediaFile(file);
            long position = stream.CanSeek ? stream.Position : -1;

            using (var output = File.Create(path))
            {
                stream.CopyTo(output);
            }

            if (position >= 0)
            {
                stream.Position = position;
            }
            return path;
        }

        public bool Exists(string path)
        {
            // A null or empty name returns false before Path.Combine, which would throw on null.
            return !string.IsNullOrEmpty(path) && File.Exists(MediaFile(path));
        }

        public byte[] GetImage(string fileName)
        {
            // A missing file gives null rather than an exception.
            return Exists(fileName) ? File.ReadAllBytes(MediaFile(fileName)) : null;
        }

        public Stream GetFileStream(string fileName)
        {
            // File.OpenRead throws FileNotFoundException for a missing file. The caller owns the
            // returned stream and must dispose it.
            return File.OpenRead(MediaFile(fileName));
        }

        public Stream GetFileStream(string folder, string fileName)
        {
            // The subfolder is not created here, and DeleteAll does not clear it.
            return File.OpenRead(Path.Combine(GetMediaPath(), folder, fileName));
        }

        /// <summary>
        /// Blocks the calling thread until the whole body is downloaded. GetByteArrayAsync throws
        /// on a failed request or a non-success status; the error is then logged with the URL and
        /// not rethrown, and no file is written, so an existing file of that name stays as it was.
        /// </summary>
        public void DownloadFile(string fileName, string url)
        {
            try
            {
                byte[] content = _http.GetByteArrayAsync(url).GetAwaiter().GetResult();
                File.WriteAllBytes(MediaFile(fileName), content);
            }
            catch (Exception e)
            {
                Log("Error downloading " + fileName + ": " + e.Message, url);
            }
        }

        public void DeleteAll()
        {
            // Directory.GetFiles lists only top-level files, so subfolders and their contents
            // survive.
            foreach (string file in Directory.GetFiles(GetMediaPath()))
            {
                File.Delete(file);
            }
        }

        public void DeleteFile(string path)
        {
            // A name that does not exist is ignored silently.
            if (Exists(path))
            {
                File.Delete(MediaFile(path));
            }
        }

        #endregion

        #region Image size

        /// <summary>
        /// Width and height from a PNG's IHDR chunk or a JPEG's start-of-frame segment; 0 for other formats.
        /// </summary>
        public ChatMessageDataImage GetMediaSize(Stream stream)
        {
            var image = new ChatMessageDataImage();
            // The whole stream is read into memory. A seekable stream's position is restored
            // afterwards so the same stream can still be saved or uploaded.
            long position = stream.CanSeek ? stream.Position : -1;
            byte[] data;

            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                data = memory.ToArray();
            }

            if (position >= 0)
            {
                stream.Position = position;
            }

            // A PNG starts with an 8-byte signature, followed by the IHDR chunk's 4-byte length
            // and 4-byte type. Width is at bytes 16-19 and height at 20-23, both big-endian, so 24
            // bytes are required. Only the first 4 signature bytes are checked. Any other format
            // leaves w and h at their defaults.
            if (data.Length >= 24 && data[0] == 0x89 && data[1] == 'P' && data[2] == 'N' && data[3] == 'G')
            {
                image.w = BigEndian(data, 16, 4);
                image.h = BigEndian(data, 20, 4);
            }
            else if (data.Length >= 4 && data[0] == 0xFF && data[1] == 0xD8)
            {
                // Walks the JPEG segments starting just after the FF D8 start marker. The loop
                // stops when the byte at i is not FF or when fewer than 10 bytes remain, because a
                // start-of-frame segment reads up to i + 8.
                int i = 2;
                while (i + 9 < data.Length && data[i] == 0xFF)
                {
                    byte marker = data[i + 1];
                    if (marker == 0xFF)
                    {
                        // A run of FF fill bytes is skipped one byte at a time until the real
                        // marker.
                        i++;
                        continue;
                    }
                    // Start-of-frame markers C0 to CF, excluding C4, C8 and CC, which share that
                    // range. The layout is FF Cn, a 2-byte length, 1 precision byte, then height
                    // at i+5 and width at i+7. For example, a frame at i = 20 gives the height
                    // from bytes 25-26.
                    if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                    {
                        image.h = BigEndian(data, i + 5, 2);
                        image.w = BigEndian(data, i + 7, 2);
                        break;
                    }
                    // Markers 01 and D0 to D9 have no length field, so they take 2 bytes. Every
                    // other segment's length counts itself but not the marker. For example, FF E0
                    // 00 10 at i = 2 moves i to 2 + 2 + 16 = 20.
                    bool standalone = marker == 0x01 || (marker >= 0xD0 && marker <= 0xD9);
                    i += standalone ? 2 : 2 + BigEndian(data, i + 2, 2);
                }
            }

            return image;
        }

        /// <summary>
        /// Folds count bytes, most significant first. For example, bytes 01 E0 give (1 &lt;&lt; 8)
        /// | 0xE0 = 480.
        /// </summary>
        static int BigEndian(byte[] data, int offset, int count)
        {
            int value = 0;
            for (int i = 0; i < count; i++)
            {
                value = (value << 8) | data[offset + i];
            }
            return value;
        }

        #endregion

        #region Logs

        public void Log(string text, string details)
        {
            lock (_logLock)
            {
                // Each entry is one line with a timestamp and the text. Details go on a second
                // line only when they are not null or empty.
                File.AppendAllText(MediaFile(LogFileName), DateTime.Now.ToString("u") + " " + text + Environment.NewLine
                    + (string.IsNullOrEmpty(details) ? string.Empty : details + Environment.NewLine));
            }
        }

        public bool UploadLogs()
        {
            return false;
        }

        #endregion
    }
}
