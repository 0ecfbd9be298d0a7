// Stand-in for Xamarin.Forms (value types and enums): Color with the named colours the app uses, Thickness,
// LayoutOptions, Keyboard, font and layout enums. Values only; nothing is measured or drawn.
using System;

namespace Xamarin.Forms
{
    public struct Color
    {
        /// <summary>
        /// Components are stored as given, with no clamping, while Xamarin.Forms clamps each of
        /// them to the range 0 to 1, so out-of-range values stay out of range here.
        /// </summary>
        public Color(double r, double g, double b, double a)
        {
            R = r;
            G = g;
            B = b;
            A = a;
        }

        public double R { get; }
        public double G { get; }
        public double B { get; }
        public double A { get; }

        public static Color FromRgb(int r, int g, int b)
        {
            return new Color(r / 255.0, g / 255.0, b / 255.0, 1);
        }

        /// <summary>
        /// This is a fixed value here, while in Xamarin.Forms the platform sets Accent from its
        /// theme when Forms starts.
        /// </summary>
        public static Color Accent { get; } = FromRgb(0xFF, 0x40, 0x81);

        public static readonly Color Black = FromRgb(0, 0, 0);
        public static readonly Color White = FromRgb(255, 255, 255);
        public static readonly Color WhiteSmoke = FromRgb(245, 245, 245);
        public static readonly Color LightGray = FromRgb(211, 211, 211);
        public static readonly Color DarkGray = FromRgb(169, 169, 169);
        public static readonly Color Gray = FromRgb(128, 128, 128);
        public static readonly Color DimGray = FromRgb(105, 105, 105);
        public static readonly Color LightBlue = FromRgb(173, 216, 230);
        public static readonly Color SteelBlue = FromRgb(70, 130, 180);
        public static readonly Color ForestGreen = FromRgb(34, 139, 34);
        public static readonly Color PaleVioletRed = FromRgb(219, 112, 147);
        public static readonly Color Transparent = new Color(1, 1, 1, 0);
    }

    public struct Thickness
    {
        public Thickness(double uniformSize)
            : this(uniformSize, uniformSize, uniformSize, uniformSize)
        {
        }

        public Thickness(double left, double top, double right, double bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        public double Left { get; }
        public double Top { get; }
        public double Right { get; }
        public double Bottom { get; }

        public static implicit operator Thickness(double uniformSize)
        {
            return new Thickness(uniformSize);
        }
    }

    public enum LayoutAlignment
    {
        Start,
        Center,
        End,
        Fill
    }

    public struct LayoutOptions
    {
        public LayoutOptions(LayoutAlignment alignment, bool expands)
        {
            Alignment = alignment;
            Expands = expands;
        }

        public LayoutAlignment Alignment { get; }
        public bool Expands { get; }

        public static readonly LayoutOptions Start = new LayoutOptions(LayoutAlignment.Start, false);
        public static readonly LayoutOptions Center = new LayoutOptions(LayoutAlignment.Center, false);
        public static readonly LayoutOptions End = new LayoutOptions(LayoutAlignment.End, false);
        public static readonly LayoutOptions Fill = new LayoutOptions(LayoutAlignment.Fill, false);
        public static readonly LayoutOptions StartAndExpand = new LayoutOptions(LayoutAlignment.Start, true);
        public static readonly LayoutOptions CenterAndExpand = new LayoutOptions(LayoutAlignment.Center, true);
        public static readonly LayoutOptions EndAndExpand = new LayoutOptions(LayoutAlignment.End, true);
        public static readonly LayoutOptions FillAndExpand = new LayoutOptions(LayoutAlignment.Fill, true);
    }

    public class Keyboard
    {
        Keyboard()
        {
        }

        public static Keyboard Default { get; } = new Keyboard();
        public static Keyboard Chat { get; } = new Keyboard();
    }

    public enum NamedSize
    {
        Default,
        Micro,
        Small,
        Medium,
        Large
    }

    [Flags]
    public enum FontAttributes
    {
        None = 0,
        Bold = 1,
        Italic = 2
    }

    public enum LineBreakMode
    {
        NoWrap,
        WordWrap,
        CharacterWrap,
        HeadTruncation,
        TailTruncation,
        MiddleTruncation
    }

    public enum StackOrientation
    {
        Vertical,
        Horizontal
    }

    public enum Aspect
    {
        AspectFit,
        AspectFill,
        Fill
    }

    public enum SeparatorVisibility
    {
        Default,
        None
    }

    public enum ScrollToPosition
    {
        MakeVisible,
        Start,
        Center,
        End
    }

    public enum ToolbarItemOrder
    {
        Default,
        Primary,
        Secondary
    }
}
