/*
 * Payload shapes for chat messages that carry an image, a file or a list of market items instead
 * of plain text. A message marks its kind by containing one of the three key strings.
 * ChatMessage.ParseMessageData removes the key and deserializes the remaining JSON into the
 * matching subclass, whose property names must match the JSON keys.
 */
namespace quanoZa.Helpers
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    public class ChatMessageData
    {
        #region Public Properties

        #region For Data-transfer
        /// <summary>
        /// ParseMessageData tests this key first, so a text holding both this and another key
        /// parses as an image.
        /// </summary>
        public static string ImgKey = "!#!img";   

        public static string BinaryKey = "!#!bnr";

        public static string MarketItemKey = "!#!jmi";

        #endregion Public Properties
        #endregion

        #region file name
        public string name { get; set; }

        #endregion
    }

    #region for specific type images

    public class ChatMessageDataImage : ChatMessageData
    {
        /// <summary>
        /// Точка разрыва на горизонтальные и вертикальные фотоизображения
        /// </summary>
        public const int hLimit = 150;

        #region file title
        public string title { get; set; }

        #endregion file title
        public double size { get; set; }

        #region file width
        public double w { get; set; }

        #endregion file width
        #region file height
        public double h { get; set; }

        #endregion file height
    }
    #endregion

    #region binary files
    public class ChatMessageDataBinary : ChatMessageData
    {
        #region file title
        public string title { get; set; }

        #endregion file title
        public double size { get; set; }
    }
    #endregion

    public class ChatMessageDataMarketItems : ChatMessageData
    {
        public List<ChatMessageDataMarketItem> Items { get; set; }
    }

    [DataContract]
    public class ChatMessageDataMarketItem
    {
        [DataMember(Name = "id")]
        public int ChatBotMarketID { get; set; }

        /// <summary>
        /// This property has no DataMember, and Json.NET honours the DataContract opt-in, so the id
        /// stays at its default when items are parsed from message JSON.
        /// </summary>
        public Guid ChatBotID { get; set; }

        [DataMember(Name = "userId")]
        public Guid ChatUserID { get; set; }

        [DataMember(Name = "userName")]
        public string ChatUserName { get; set; }

        [DataMember(Name = "title")]
        public string Title { get; set; }

        [DataMember(Name = "time")]
        public DateTime Time { get; set; }
    }
}
