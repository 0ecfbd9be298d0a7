/*
 * A file chosen for sending: size, MIME type, path, name and a content stream. Path and Name start
 * empty rather than null.
 */
namespace quanoZa.Helpers
{
    using System;
    using System.IO;

    public class FileAttachment
    {
        #region Public Properties

        public double Size { get; set; }

        public string MimeType { get; set; }

        public String Path { get; set; } = String.Empty;

        public String Name { get; set; } = String.Empty;

        public Stream Content { get; set; }

        #endregion
    }
}
