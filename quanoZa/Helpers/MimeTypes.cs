/*
 * Looks up the lower-cased extension, dot included, in Enums.MimeTypes. A name with no extension
 * looks up an empty string. Any miss gives application/octet-stream.
 */
namespace quanoZa.Helpers
{
    using System.IO;

    public static class MimeTypes
    {
        #region Public Methods and Operators

        public static string GetMimeType(string fileName)
        {
            string mimeType;

            if (Enums.MimeTypes.TryGetValue(Path.GetExtension(fileName).ToLower(), out mimeType))
            {
                return mimeType;
            }

            return "application/octet-stream";
        }

        #endregion
    }
}
