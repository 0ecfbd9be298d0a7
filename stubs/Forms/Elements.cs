// Stand-in for Xamarin.Forms (elements, views and layouts): Element with its children taking the parent's
// BindingContext, VisualElement, View, StackLayout, ContentView, Frame, Label, Span,
// FormattedString, Entry, Button, Picker, ActivityIndicator, Image, ImageSource, TapGestureRecognizer.
// Views hold their values and raise their events; no layout, measuring, drawing or animation.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Xamarin.Forms
{
    public abstract class Element : BindableObject
    {
        internal Element Parent { get; set; }

        // x:Name registrations of a XAML root.
        internal Dictionary<string, object> NameScope { get; set; }

        internal virtual IEnumerable<Element> LogicalChildren
        {
            get { return Enumerable.Empty<Element>(); }
        }

        internal void Adopt(object child)
        {
            var element = child as Element;
            if (element != null)
            {
                element.Parent = this;
                SetInheritedBindingContext(element, BindingContext);
            }
        }

        protected override void OnBindingContextChanged()
        {
            foreach (var child in LogicalChildren.ToArray())
            {
                SetInheritedBindingContext(child, BindingContext);
            }
            base.OnBindingContextChanged();
        }
    }

    // A list that hands its owner's BindingContext to what is added, and that can be read while another thread adds.
    sealed class ElementList<T> : IList<T>, IReadOnlyList<T>
    {
        readonly List<T> items = new List<T>();
        readonly Element owner;

        public ElementList(Element owner)
        {
            this.owner = owner;
        }

        public int Count
        {
            get { lock (items) return items.Count; }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public T this[int index]
        {
            get { lock (items) return items[index]; }
            set
            {
                lock (items) items[index] = value;
                Adopt(value);
            }
        }

        public void Add(T item)
        {
            lock (items) items.Add(item);
            Adopt(item);
        }

        public void Insert(int index, T item)
        {
            lock (items) items.Insert(index, item);
            Adopt(item);
        }

        /// <summary>
        /// Remove, RemoveAt and Clear leave the item's Parent and inherited BindingContext as they
        /// were. Xamarin.Forms clears the Parent of a child that is taken out of a layout.
        /// </summary>
        public bool Remove(T item)
        {
            lock (items) return items.Remove(item);
        }

        public void RemoveAt(int index)
        {
            lock (items) items.RemoveAt(index);
        }

        public void Clear()
        {
            lock (items) items.Clear();
        }

        public bool Contains(T item)
        {
            lock (items) return items.Contains(item);
        }

        public int IndexOf(T item)
        {
            lock (items) return items.IndexOf(item);
        }

        public void CopyTo(T[] array, int arrayIndex)
        {
            lock (items) items.CopyTo(array, arrayIndex);
        }

        public IEnumerator<T> GetEnumerator()
        {
            T[] copy;
            lock (items) copy = items.ToArray();
            return ((IEnumerable<T>)copy).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        void Adopt(T item)
        {
            if (owner != null)
            {
                owner.Adopt(item);
            }
        }
    }

    public class FocusEventArgs : EventArgs
    {
    }

    public class WebNavigatingEventArgs : EventArgs
    {
        public string Url { get; set; }
        public bool Cancel { get; set; }
    }

    public class VisualElement : Element
    {
        public static readonly BindableProperty IsVisibleProperty =
            BindableProperty.Create(nameof(IsVisible), typeof(bool), typeof(VisualElement), true);

        public bool IsVisible
        {
            get { return (bool)GetValue(IsVisibleProperty); }
            set { SetValue(IsVisibleProperty, value); }
        }

        /// <summary>
        /// IsEnabled, BackgroundColor, the size requests and Scale are plain properties in this
        /// stub. Xamarin.Forms backs each of them with a bindable property, so a binding on one of
        /// them does not reach it here.
        /// </summary>
        public bool IsEnabled { get; set; } = true;
        public Color BackgroundColor { get; set; }
        public double WidthRequest { get; set; } = -1;
        public double HeightRequest { get; set; } = -1;
        public double MinimumWidthRequest { get; set; } = -1;
        public double MinimumHeightRequest { get; set; } = -1;
        public double Scale { get; set; } = 1;

#pragma warning disable CS0067 // nothing takes focus on this screen
        public event EventHandler<FocusEventArgs> Focused;
#pragma warning restore CS0067
    }

    public static class ViewExtensions
    {
        // No animation: the element takes its final scale at once.
        public static Task<bool> ScaleTo(this VisualElement view, double scale, uint length = 250)
        {
            view.Scale = scale;
            return Task.FromResult(true);
        }
    }

    public interface IGestureRecognizer
    {
    }

    public class View : VisualElement
    {
        readonly ElementList<IGestureRecognizer> gestureRecognizers;

        public View()
        {
            gestureRecognizers = new ElementList<IGestureRecognizer>(this);
        }

        public Thickness Margin { get; set; }
        public LayoutOptions HorizontalOptions { get; set; } = LayoutOptions.Fill;
        public LayoutOptions VerticalOptions { get; set; } = LayoutOptions.Fill;

        public IList<IGestureRecognizer> GestureRecognizers
        {
            get { return gestureRecognizers; }
        }

        internal override IEnumerable<Element> LogicalChildren
        {
            get { return gestureRecognizers.OfType<Element>(); }
        }
    }

    public class TapGestureRecognizer : Element, IGestureRecognizer
    {
        public int NumberOfTapsRequired { get; set; } = 1;
        public ICommand Command { get; set; }

        public event EventHandler Tapped;

        /// <summary>
        /// This stub has no CommandParameter, so the command is run with null and Tapped gets
        /// EventArgs.Empty. Xamarin.Forms passes the recognizer's CommandParameter to the command
        /// and in the Tapped arguments.
        /// </summary>
        public void SendTapped(View sender)
        {
            Commands.Run(Command, null);
            Tapped?.Invoke(sender, EventArgs.Empty);
        }
    }

    public abstract class Layout : View
    {
        public Thickness Padding { get; set; }
    }

    public abstract class Layout<T> : Layout where T : View
    {
        readonly ElementList<T> children;

        protected Layout()
        {
            children = new ElementList<T>(this);
        }

        public IList<T> Children
        {
            get { return children; }
        }

        internal override IEnumerable<Element> LogicalChildren
        {
            get { return base.LogicalChildren.Concat(children); }
        }
    }

    public class StackLayout : Layout<View>
    {
        public StackOrientation Orientation { get; set; }
        public double Spacing { get; set; } = 6;
    }

    public class ContentView : Layout
    {
        View content;

        public View Content
        {
            get { return content; }
            set
            {
                content = value;
                Adopt(value);
            }
        }

        internal override IEnumerable<Element> LogicalChildren
        {
            get { return content == null ? base.LogicalChildren : base.LogicalChildren.Concat(new Element[] { content }); }
        }
    }

    public class Frame : ContentView
    {
        public Color OutlineColor { get; set; }
        public float CornerRadius { get; set; } = -1;
        public bool HasShadow { get; set; } = true;
    }

    public class Label : View
    {
        public static readonly BindableProperty TextProperty =
            BindableProperty.Create(nameof(Text), typeof(string), typeof(Label));

        FormattedString formattedText;

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        public FormattedString FormattedText
        {
            get { return formattedText; }
            set
            {
                formattedText = value;
                Adopt(value);
            }
        }

        public Color TextColor { get; set; }
        public double FontSize { get; set; }
        public string FontFamily { get; set; }
        public FontAttributes FontAttributes { get; set; }
        public LineBreakMode LineBreakMode { get; set; } = LineBreakMode.WordWrap;

        internal override IEnumerable<Element> LogicalChildren
        {
            get { return formattedText == null ? base.LogicalChildren : base.LogicalChildren.Concat(new Element[] { formattedText }); }
        }
    }

    public class FormattedString : Element
    {
        readonly ElementList<Span> spans;

        public FormattedString()
        {
            spans = new ElementList<Span>(this);
        }

        public IList<Span> Spans
        {
            get { return spans; }
        }

        internal override IEnumerable<Element> LogicalChildren
        {
            get { return spans; }
        }

        public override string ToString()
        {
            return string.Concat(spans.Select(s => s.Text));
        }
    }

    public class Span : Element
    {
        public string Text { get; set; }
        public Color ForegroundColor { get; set; }
        public FontAttributes FontAttributes { get; set; }
    }

    public class Entry : View
    {
        public static readonly BindableProperty TextProperty =
            BindableProperty.Create(nameof(Text), typeof(string), typeof(Entry), null, BindingMode.TwoWay);

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        public string Placeholder { get; set; }
        public bool IsPassword { get; set; }
        public Keyboard Keyboard { get; set; } = Keyboard.Default;

        public event EventHandler Completed;

        public void SendCompleted()
        {
            Completed?.Invoke(this, EventArgs.Empty);
        }
    }

    public class Button : View
    {
        public static readonly BindableProperty CommandProperty =
            BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(Button));

        public ICommand Command
        {
            get { return (ICommand)GetValue(CommandProperty); }
            set { SetValue(CommandProperty, value); }
        }

        public string Text { get; set; }
        public Color TextColor { get; set; }
        public double FontSize { get; set; }

        public event EventHandler Clicked;

        /// <summary>
        /// This Button has no CommandParameter, so the command is always run with null.
        /// Xamarin.Forms passes the button's CommandParameter.
        /// </summary>
        public void SendClicked()
        {
            Commands.Run(Command, null);
            Clicked?.Invoke(this, EventArgs.Empty);
        }
    }

    public class Picker : View
    {
        public static readonly BindableProperty SelectedIndexProperty =
            BindableProperty.Create(nameof(SelectedIndex), typeof(int), typeof(Picker), -1, BindingMode.TwoWay,
                (bindable, oldValue, newValue) => ((Picker)bindable).SelectedIndexChanged?.Invoke(bindable, EventArgs.Empty));

        readonly ElementList<string> items = new ElementList<string>(null);

        public IList<string> Items
        {
            get { return items; }
        }

        public int SelectedIndex
        {
            get { return (int)GetValue(SelectedIndexProperty); }
            set { SetValue(SelectedIndexProperty, Math.Max(-1, Math.Min(value, items.Count - 1))); }
        }

        public event EventHandler SelectedIndexChanged;
    }

    public class ActivityIndicator : View
    {
        public bool IsRunning { get; set; }
        public Color Color { get; set; }
    }

    public abstract class ImageSource : Element
    {
        public static ImageSource FromStream(Func<Stream> stream)
        {
            return new StreamImageSource(stream);
        }

        public static implicit operator ImageSource(string file)
        {
            return file == null ? null : new FileImageSource(file);
        }

        sealed class StreamImageSource : ImageSource
        {
            readonly Func<Stream> stream;

            public StreamImageSource(Func<Stream> stream)
            {
                this.stream = stream;
            }
        }

        sealed class FileImageSource : ImageSource
        {
            readonly string file;

            public FileImageSource(string file)
            {
                this.file = file;
            }
        }
    }

    public class Image : View
    {
        /// <summary>
        /// Source is a plain property in this stub. Xamarin.Forms backs it with a bindable
        /// property, so a binding on it does not reach it here.
        /// </summary>
        public ImageSource Source { get; set; }
    }
}
