// Stand-in for Plugin.FilePicker: CrossFilePicker.Current.PickFile shows a "file" dialog; answering it with a file's
// path gives its FileData (FileName, DataArray), dismissing it gives null.
using System.IO;
using System.Threading.Tasks;
using Plugin.FilePicker.Abstractions;
using Stubs;

namespace Plugin.FilePicker
{
    public static class CrossFilePicker
    {
        public static FilePickerImplementation Current { get; } = new FilePickerImplementation();
    }

    public class FilePickerImplementation
    {
        internal FilePickerImplementation()
        {
        }

        /// <summary>
        /// Takes no allowed types and reads the whole file at once, unlike Plugin.FilePicker.
        /// </summary>
        public async Task<FileData> PickFile()
        {
            var path = await Screen.AskText("file", "Choose a file", null, null, Screen.RequireFile);
            return path == null ? null : new FileData(Path.GetFileName(path), File.ReadAllBytes(path));
        }
    }
}

namespace Plugin.FilePicker.Abstractions
{
    public class FileData
    {
        internal FileData(string fileName, byte[] dataArray)
        {
            FileName = fileName;
            DataArray = dataArray;
        }

        public string FileName { get; }
        public byte[] DataArray { get; }
    }
}
