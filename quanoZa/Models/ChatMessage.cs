/*
 * One chat message as exchanged with the server and shown in the UI. Json.NET follows the
 * DataContract opt-in, so only DataMember properties go over the wire; Name, Time, RecepientID and
 * the view flags stay local. Text is normalised when set, the UTC time is tagged and converted to
 * local time on first read, and ParseMessageData turns a marked message into a typed payload.
 * IsImageDownloaded is the only property that raises PropertyChanged.
 */
namespace quanoZa.Models
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Runtime.CompilerServices;
    using System.Runtime.Serialization;

    using quanoZa.Helpers;

    using Newtonsoft.Json;

    using Xamarin.Forms;

    [DataContract]
    public class ChatMessage : INotifyPropertyChanged
    {
        #region Fields

        /// <summary>
        /// This is read once, when the type is first used, so Time keeps using that zone even if
        /// the device's zone changes later.
        /// </summary>
        private static TimeZoneInfo tzlocal = TimeZoneInfo.Local;

        private string _message;

        private DateTime _timeUTC;

        private DateTime _time;

        private bool _isImageDownloaded;

        #endregion

        #region Public Properties

        [DataMember(Name = "msgId")]
        public int ID { get; set; }

        public string Name
        {
            get
            {
                return this.FromUserName;
            }

            set
            {
                this.FromUserName = value;
            }
        }

        [DataMember(Name = "message")]
        public string Message
        {
            get
            {
                return this._message;
            }

            set
            {
                // Both HTML line-break forms become Environment.NewLine, and a null text stays
                // null. Example: "a<br />b" becomes "a", a newline, then "b".
                this._message = value?.Replace("<br />", Environment.NewLine).Replace("<br/>", Environment.NewLine);
            }
        }

        /// <summary>
        /// UTC time
        /// </summary>
        [DataMember(Name = "timeUTC")]
        public DateTime TimeUTC
        {
            get
            {
                return this._timeUTC;
            }

            set
            {
                // Only the Kind changes and the clock value is kept, so an Unspecified value is
                // read as UTC without shifting.
                this._timeUTC = DateTime.SpecifyKind(value, DateTimeKind.Utc);
            }
        }

        public DateTime Time
        {
            get
            {
                // The conversion happens on the first read when no local time was set and a UTC
                // time exists, and the result is cached. Example: TimeUTC 12:00 with a local
                // offset of +3 hours gives 15:00. A Time set directly wins, and a later change to
                // TimeUTC does not refresh the cached value.
                if (this._time != null && this._time.Equals(DateTime.MinValue) && !this._timeUTC.Equals(DateTime.MinValue))
                {
                    this._time = TimeZoneInfo.ConvertTime(this.TimeUTC, ChatMessage.tzlocal);
                }

                return this._time;
            }

            set
            {
                this._time = value;
            }
        }

        public string RecepientID { get; set; }

        [DataMember(Name = "threadId")]
        public string ThreadId { get; set; }

        [DataMember(Name = "fromUserId")]
        public string FromUserID { get; set; }

        [DataMember(Name = "fromUserName")]
        public string FromUserName { get; set; }

        [DataMember(Name = "selfMsg")]
        public bool SelfMsg { get; set; }


        /// <summary>
        /// Apply to sync operations
        /// </summary>
        [DataMember(Name = "isGroupThread")]
        public bool IsGroupThreadMsg { get; set; }

        public bool IsServiceMsg_Time { get; set; } // for displaying as date separator
        #endregion

        public ChatMessageData ParseMessageData
        {
            // Keys are tested in the order image, file, market items, and the first match wins.
            // Every occurrence of that key is removed and the trimmed rest is parsed as JSON: one
            // object for images and files, an array for market items. Plain text returns null, a
            // null Message throws, and malformed JSON makes Json.NET throw.
            get
            {
                var message = this.Message;

                if (message.Contains(ChatMessageData.ImgKey))
                {
                    message = message.Replace(ChatMessageData.ImgKey, "");

                    return JsonConvert.DeserializeObject<ChatMessageDataImage>(message.Trim());
                }

                if (message.Contains(ChatMessageData.BinaryKey))
                {
                    message = message.Replace(ChatMessageData.BinaryKey, "");

                    return JsonConvert.DeserializeObject<ChatMessageDataBinary>(message.Trim());
                }

                if (message.Contains(ChatMessageData.MarketItemKey))
                {
                    message = message.Replace(ChatMessageData.MarketItemKey, ""); // leave array

                    return new ChatMessageDataMarketItems()
                           {
                               Items = JsonConvert.DeserializeObject<List<ChatMessageDataMarketItem>>(message.Trim())
                           };
                }

                return default(ChatMessageData);
            }
        }

        public bool IsImageDownloaded
        {
            get
            {
                return this._isImageDownloaded;
            }

            set
            {
                this._isImageDownloaded = value;
                this.OnPropertyChanged("IsImageDownloaded");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propName)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propName));
            }
        }
    }
}
