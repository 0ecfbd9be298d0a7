/*
 * Static lookup from file extension to MIME content type, covering images, audio, video, archives,
 * office documents, PDF and plain text.
 */
namespace quanoZa.Helpers
{
    using System.Collections.Generic;

    #region ResponseEnums

    internal class Enums
    {
        #region Public Fields

        #region Content Types

        /// <summary>
        /// Keys are lowercase with a leading dot, and the dictionary uses the default
        /// case-sensitive comparer. An extension must be lowercased before lookup, because ".JPG"
        /// finds nothing. The indexer throws KeyNotFoundException for an unknown extension, while
        /// TryGetValue returns false. ".jpg" and ".jpeg" both map to image/jpeg, ".tif" and ".tiff"
        /// both map to image/tiff, and ".mp3" maps to audio/mpeg while ".mpeg" maps to video/mpeg.
        /// The field is public, static and writable, so a change made by any caller is seen by
        /// every later lookup.
        /// </summary>
        public static Dictionary<string, string> MimeTypes = new Dictionary<string, string>
                                                             {
                                                                 { ".jpg", "image/jpeg" },
                                                                 { ".jpeg", "image/jpeg" },
                                                                 { ".png", "image/png" },
                                                                 { ".gif", "image/gif" },
                                                                 { ".tiff", "image/tiff" },
                                                                 { ".tif", "image/tiff" },
                                                                 { ".bmp", "image/bmp" },
                                                                 { ".mp3", "audio/mpeg" },
                                                                 { ".mpeg", "video/mpeg" },

                                                                 { ".zip", "application/zip" },
                                                                 { ".pdf", "application/pdf" },
                                                                 { ".doc", "application/msword" },
                                                                 { ".docx", "application/vnd.openxmlformats-officedocument.wordprocessingml.document" },
                                                                 { ".xls", "application/vnd.ms-excel" },
                                                                 { ".xlsx", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet" },
                                                                 { ".txt", "text/plain" },
                                                                 { ".ppt", "application/vnd.ms-powerpoint" },
                                                                 { ".pptx", "application/vnd.openxmlformats-officedocument.presentationml.presentation" }
                                                                     };

        #endregion

        #endregion
    }

    #endregion
}
