// Stand-in for the Iconize plug-ins: Plugin.Iconize (Iconize.With, FindIconForKey, Fonts.FontAwesomeModule) and
// FormsPlugin.Iconize (IconNavigationPage, IconToolbarItem, IconImage, IconButton). Icons are kept by their keys
// ("fa-user"); no font is drawn.
using Xamarin.Forms;

namespace Plugin.Iconize
{
    public interface IIconModule
    {
    }

    public sealed class Icon
    {
        internal Icon(string key)
        {
            Key = key;
        }

        public string Key { get; }
    }

    public static class Iconize
    {
        // Every key is known: no font is loaded, so a module adds nothing.
        public static void With(IIconModule module)
        {
        }

        public static Icon FindIconForKey(string key)
        {
            return new Icon(key);
        }
    }
}

namespace Plugin.Iconize.Fonts
{
    public sealed class FontAwesomeModule : IIconModule
    {
    }
}

namespace FormsPlugin.Iconize
{
    public class IconNavigationPage : NavigationPage
    {
        public IconNavigationPage(Page root)
            : base(root)
        {
        }
    }

    public class IconToolbarItem : ToolbarItem
    {
        public string Icon { get; set; }
        public Color IconColor { get; set; }
    }

    public class IconImage : View
    {
        public static readonly BindableProperty IconColorProperty =
            BindableProperty.Create(nameof(IconColor), typeof(Color), typeof(IconImage));

        public string Icon { get; set; }
        public double IconSize { get; set; }

        public Color IconColor
        {
            get { return (Color)GetValue(IconColorProperty); }
            set { SetValue(IconColorProperty, value); }
        }
    }

    public class IconButton : Button
    {
    }
}
