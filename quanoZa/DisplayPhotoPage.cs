/*
 * Shows one stored image full size: its bytes are loaded from the platform IStorage service by
 * file name and handed to a CachedImage that fits it to the screen.
 */
using System;

using Xamarin.Forms;
using quanoZa.Services;
using System.IO;
using FFImageLoading.Forms;

namespace quanoZa
{
    public class DisplayPhotoPage : ContentPage
    {
        public DisplayPhotoPage(string fileName)
        {
            var path = Path.Combine(DependencyService.Get<IStorage>().GetMediaPath(), fileName);

            var stackInfo = new StackLayout();

            // With no retries, an image that fails to load goes straight to the error placeholder.
            var cachedImage = new CachedImage
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                CacheDuration = TimeSpan.FromDays(30),
                DownsampleToViewSize = true,
                RetryCount = 0,
                RetryDelay = 250,
                Aspect = Aspect.AspectFit,
                LoadingPlaceholder = "loading.png",
                ErrorPlaceholder = "error.png",
            };
            var imgBytes = DependencyService.Get<IStorage>().GetImage(fileName);
            // The bytes are read once, and the factory wraps them in a fresh stream each time the
            // loader asks for one.
            cachedImage.Source = ImageSource.FromStream(() => new MemoryStream(imgBytes));

            stackInfo.Children.Add(cachedImage);
            Content = stackInfo;
        }
    }
}
