// Stand-in for Xamarin.Forms.Platform.Android (FormsAppCompatActivity, Forms.Init, the AppCompat
// NavigationPageRenderer) and for Xam.Plugin.Iconize.Droid's IconControls.Init. Nothing is rendered: the
// activity hands the loaded App to the console device, which prints its pages as text.
using Android.OS;

namespace Xamarin.Forms
{
    public static class Forms
    {
        public static void Init(global::Android.App.Activity activity, Bundle bundle)
        {
        }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    public class FormsAppCompatActivity : global::Android.App.Activity
    {
        public static int TabLayoutResource { get; set; }

        public static int ToolbarResource { get; set; }

        /// <summary>The App this activity loaded: the device shows its pages.</summary>
        internal static Xamarin.Forms.Application LoadedApplication { get; private set; }

        protected void LoadApplication(Xamarin.Forms.Application application)
        {
            Xamarin.Forms.Application.Current = application;
            LoadedApplication = application;
        }
    }
}

namespace Xamarin.Forms.Platform.Android.AppCompat
{
    public class NavigationPageRenderer
    {
        public NavigationPage Element { get; internal set; }

        protected virtual void OnDetachedFromWindow()
        {
        }
    }
}

namespace FormsPlugin.Iconize.Droid
{
    public static class IconControls
    {
        public static void Init(int toolbarResourceId = 0, int tabLayoutResourceId = 0)
        {
        }
    }
}
