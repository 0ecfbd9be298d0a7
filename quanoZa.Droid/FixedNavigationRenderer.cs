/*
 * Registers a navigation renderer for BaseNavigationPage on Android that skips the base detach
 * handling once the renderer has no element left.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Platform.Android.AppCompat;

[assembly: ExportRenderer(typeof(quanoZa.Views.BaseNavigationPage), typeof(quanoZa.Droid.FixedNavigationRenderer))]

namespace quanoZa.Droid
{
    public class FixedNavigationRenderer : NavigationPageRenderer
    {
        #region Constructor and Destructor

        public FixedNavigationRenderer()
        {
        }

        public FixedNavigationRenderer(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer)
        {
        }

        #endregion

        #region Overrides

        protected override void OnDetachedFromWindow()
        {
            // Element can already be gone when the view leaves the window, so base detach runs
            // only while an element is still set.
            if (Element == null)
                return; // prevent crash

            base.OnDetachedFromWindow();
        }
        #endregion
    }
}
