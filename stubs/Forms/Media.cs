// Stand-in for Plugin.Media: CrossMedia.Current.PickPhotoAsync shows a "photo" dialog; answering it with a file's
// path gives a MediaFile (Path, GetStream with a fresh stream each call), dismissing it gives null.
using System.IO;
using System.Threading.Tasks;
using Plugin.Media.Abstractions;
using Stubs;

namespace Plugin.Media
{
    public static class CrossMedia
    {
        public static MediaImplementation Current { get; } = new MediaImplementation();
    }

    public class MediaImplementation
    {
        internal MediaImplementation()
        {
        }

        public async Task<MediaFile> PickPhotoAsync()
        {
            var path = await Screen.AskText("photo", "Choose a photo", null, null, Screen.RequireFile);
            return path == null ? null : new MediaFile(Path.GetFullPath(path));
        }
    }
}

namespace Plugin.Media.Abstractions
{
    public class MediaFile
    {
        internal MediaFile(string path)
        {
            Path = path;
        }

        public string Path { get; }

        public Stream GetStream()
        {
            return new MemoryStream(File.ReadAllBytes(Path));
        }
    }
}
