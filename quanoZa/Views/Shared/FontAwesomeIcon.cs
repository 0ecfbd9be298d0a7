/*
 * Label preset to the FontAwesome font family, whose text is meant to be one of the
 * single-character strings in Icon.
 */
using Xamarin.Forms;

namespace quanoZa.Views.Shared
{
    public class FontAwesomeIcon : Label
    {
        public const string Typeface = "FontAwesome";
        public FontAwesomeIcon()
        {
            FontFamily = Typeface;
        }

        /// <summary>
        /// A call with no arguments binds to the parameterless constructor, because C# prefers the
        /// candidate without omitted optional parameters.
        /// </summary>
        public FontAwesomeIcon(string fontAwesomeIcon = null)
        {
            FontFamily = Typeface;
            Text = fontAwesomeIcon;
        }

        /// <summary>
        /// Each string displays as the named icon only in a label using the Typeface font.
        /// </summary>
        public static class Icon
        {
            public static string FAUser = "\uF007";
            public static string FAUsers = "\uF0C0";
            public static string Search = "\uF002";
            public static string Plus = "\uF067";
            public static string Glass = "\uF000";
            public static string Music = "\uF001";
            public static string EnvelopeO = "\uF003";
            public static string Heart = "\uF004";
            public static string Star = "\uF005";
        }
    }
}
