/*
 * Declares local file storage: saving and reading streams, image bytes, media path and size,
 * deleting files, downloading by URL, and writing and uploading logs.
 */
using System.IO;

namespace quanoZa.Services {
	public interface IStorage
	{
		string SaveFile(Stream stream, string file);
		bool Exists(string path);
		byte[] GetImage(string fileName);
		Stream GetFileStream(string fileName);
        Stream GetFileStream(string folder, string fileName);
        void DownloadFile(string fileName, string url);
		string GetMediaPath();
		Helpers.ChatMessageDataImage GetMediaSize(Stream stream);
		void DeleteAll();
		void DeleteFile(string path);
        void Log(string text, string details);
	    bool UploadLogs();
	}
}
