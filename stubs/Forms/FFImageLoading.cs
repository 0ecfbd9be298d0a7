// Stand-in for FFImageLoading.Forms: CachedImage, a view that holds its image source and loading settings.
// Nothing is downloaded, cached or decoded.
using System;
using Xamarin.Forms;

namespace FFImageLoading.Forms
{
    public class CachedImage : View
    {
        /// <summary>
        /// Plain properties, unlike FFImageLoading's bindable ones, so a binding can't target them.
        /// </summary>
        public ImageSource Source { get; set; }
        public Aspect Aspect { get; set; }
        public bool DownsampleToViewSize { get; set; }
        public int RetryCount { get; set; }
        public int RetryDelay { get; set; }
        public TimeSpan? CacheDuration { get; set; }
        public ImageSource LoadingPlaceholder { get; set; }
        public ImageSource ErrorPlaceholder { get; set; }
    }
}
