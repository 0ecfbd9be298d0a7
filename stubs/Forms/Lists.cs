// Stand-in for Xamarin.Forms (lists and cells): Cell, ViewCell, DataTemplate, ItemsView<T>, ListView.
// The list makes one cell per item from its template (BindingContext = item) and keeps the cells in step with
// the items source's INotifyCollectionChanged; taps, selection and pull to refresh raise what the app handles.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Input;

namespace Xamarin.Forms
{
    public abstract class Cell : Element
    {
    }

    public class ViewCell : Cell
    {
        View view;

        public View View
        {
            get { return view; }
            set
            {
                view = value;
                Adopt(value);
            }
        }

        internal override IEnumerable<Element> LogicalChildren
        {
            get { return view == null ? Enumerable.Empty<Element>() : new Element[] { view }; }
        }
    }

    public class DataTemplate
    {
        readonly Type type;

        public DataTemplate(Type type)
        {
            this.type = type;
        }

        public object CreateContent()
        {
            return Activator.CreateInstance(type);
        }
    }

    public class ItemTappedEventArgs : EventArgs
    {
        public ItemTappedEventArgs(object group, object item)
        {
            Group = group;
            Item = item;
        }

        public object Group { get; }
        public object Item { get; }
    }

    public class SelectedItemChangedEventArgs : EventArgs
    {
        public SelectedItemChangedEventArgs(object selectedItem)
        {
            SelectedItem = selectedItem;
        }

        public object SelectedItem { get; }
    }

    public abstract class ItemsView<TVisual> : View where TVisual : BindableObject
    {
        public static readonly BindableProperty ItemsSourceProperty =
            BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(ItemsView<TVisual>), null, BindingMode.OneWay,
                (bindable, oldValue, newValue) => ((ItemsView<TVisual>)bindable).OnItemsSourceChanged((IEnumerable)oldValue, (IEnumerable)newValue));

        DataTemplate itemTemplate;

        public IEnumerable ItemsSource
        {
            get { return (IEnumerable)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        public DataTemplate ItemTemplate
        {
            get { return itemTemplate; }
            set
            {
                itemTemplate = value;
                OnItemsSourceChanged(ItemsSource, ItemsSource);
            }
        }

        internal abstract void OnItemsSourceChanged(IEnumerable oldValue, IEnumerable newValue);
    }

    public class ListView : ItemsView<Cell>
    {
        public static readonly BindableProperty RefreshCommandProperty =
            BindableProperty.Create(nameof(RefreshCommand), typeof(ICommand), typeof(ListView));

        public static readonly BindableProperty IsRefreshingProperty =
            BindableProperty.Create(nameof(IsRefreshing), typeof(bool), typeof(ListView), false, BindingMode.TwoWay);

        readonly List<Cell> cells = new List<Cell>();
        object selectedItem;

        public ICommand RefreshCommand
        {
            get { return (ICommand)GetValue(RefreshCommandProperty); }
            set { SetValue(RefreshCommandProperty, value); }
        }

        public bool IsRefreshing
        {
            get { return (bool)GetValue(IsRefreshingProperty); }
            set { SetValue(IsRefreshingProperty, value); }
        }

        public bool IsPullToRefreshEnabled { get; set; }
        public int RowHeight { get; set; } = -1;
        public bool HasUnevenRows { get; set; }
        public SeparatorVisibility SeparatorVisibility { get; set; }

        // The cells in item order; a snapshot, safe to read while the items change on another thread.
        public IReadOnlyList<Cell> TemplatedItems
        {
            get { lock (cells) return cells.ToArray(); }
        }

        /// <summary>
        /// SelectedItem is a plain property in this stub, so a binding cannot set or follow it.
        /// Xamarin.Forms backs it with a two-way bindable property. Here ItemSelected is raised
        /// only when the new value differs from the old one by Equals.
        /// </summary>
        public object SelectedItem
        {
            get { return selectedItem; }
            set
            {
                if (Equals(selectedItem, value))
                {
                    return;
                }
                selectedItem = value;
                ItemSelected?.Invoke(this, new SelectedItemChangedEventArgs(value));
            }
        }

        public event EventHandler<ItemTappedEventArgs> ItemTapped;
        public event EventHandler<SelectedItemChangedEventArgs> ItemSelected;

        public void NotifyItemTapped(object item)
        {
            SelectedItem = item;
            ItemTapped?.Invoke(this, new ItemTappedEventArgs(null, item));
        }

        public void BeginRefresh()
        {
            IsRefreshing = true;
            Commands.Run(RefreshCommand, null);
        }

        // No scrolling here: everything is on screen.
        public void ScrollTo(object item, ScrollToPosition position, bool animated)
        {
        }

        internal override void OnItemsSourceChanged(IEnumerable oldValue, IEnumerable newValue)
        {
            var oldNotifier = oldValue as INotifyCollectionChanged;
            if (oldNotifier != null)
            {
                oldNotifier.CollectionChanged -= OnCollectionChanged;
            }
            var newNotifier = newValue as INotifyCollectionChanged;
            if (newNotifier != null)
            {
                newNotifier.CollectionChanged += OnCollectionChanged;
            }
            Reset();
        }

        void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (!ReferenceEquals(sender, ItemsSource) || ItemTemplate == null)
            {
                return;
            }
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add when e.NewStartingIndex >= 0:
                    Insert(e.NewStartingIndex, e.NewItems);
                    break;
                case NotifyCollectionChangedAction.Remove when e.OldStartingIndex >= 0:
                    RemoveRange(e.OldStartingIndex, e.OldItems.Count);
                    break;
                case NotifyCollectionChangedAction.Replace when e.NewStartingIndex >= 0:
                    RemoveRange(e.NewStartingIndex, e.OldItems.Count);
                    Insert(e.NewStartingIndex, e.NewItems);
                    break;
                case NotifyCollectionChangedAction.Move when e.OldStartingIndex >= 0 && e.NewStartingIndex >= 0:
                    lock (cells)
                    {
                        var moved = cells.GetRange(e.OldStartingIndex, e.OldItems.Count);
                        cells.RemoveRange(e.OldStartingIndex, moved.Count);
                        cells.InsertRange(e.NewStartingIndex, moved);
                    }
                    break;
                default:
                    Reset();
                    break;
            }
        }

        void Reset()
        {
            var source = ItemsSource;
            var made = source == null ? new List<Cell>() : MakeCells(source.Cast<object>().ToArray());
            lock (cells)
            {
                cells.Clear();
                cells.AddRange(made);
            }
        }

        void Insert(int index, IList items)
        {
            var made = MakeCells(items.Cast<object>().ToArray());
            lock (cells)
            {
                if (index > cells.Count)
                {
                    index = cells.Count;
                }
                cells.InsertRange(index, made);
            }
        }

        void RemoveRange(int index, int count)
        {
            lock (cells)
            {
                if (index < cells.Count)
                {
                    cells.RemoveRange(index, Math.Min(count, cells.Count - index));
                }
            }
        }

        List<Cell> MakeCells(object[] items)
        {
            var made = new List<Cell>();
            if (ItemTemplate == null)
            {
                return made;
            }
            foreach (var item in items)
            {
                var cell = (Cell)ItemTemplate.CreateContent();
                cell.Parent = this;
                cell.BindingContext = item;
                made.Add(cell);
            }
            return made;
        }
    }
}
