// Stand-in for Syncfusion SfListView (Syncfusion.ListView.XForms) and its grouping data source
// (Syncfusion.DataSource). Rows are built from ItemTemplate over ItemsSource, each with BindingContext = its
// item, as logical children; they are rebuilt when ItemsSource, its collection, the templates or the grouping
// change (the view of an item that stays is kept; RefreshListViewItem with canReload builds them anew). With a
// GroupDescriptor, a header row per group (built from GroupHeaderTemplate, BindingContext = the GroupResult with
// Key) precedes its items, groups in first-appearance order. Swiping opens the swipe template of one item at a
// time. Programmatic SwipeItem/ResetSwipe raise no events; the finger (SendSwipe, SendItemTapped) raises what
// the real control raises. Loaded is raised once, on the main thread, after the first rows are built.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using Xamarin.Forms;

namespace Syncfusion.DataSource
{
    public class DataSource
    {
        public DataSource()
        {
            GroupDescriptors.CollectionChanged += (s, e) => Changed?.Invoke(this, EventArgs.Empty);
        }

        public ObservableCollection<GroupDescriptor> GroupDescriptors { get; } = new ObservableCollection<GroupDescriptor>();

        internal event EventHandler Changed;

        // Groups by the first descriptor's property, in the order the keys first appear.
        internal List<GroupResult> Group(IEnumerable<object> items)
        {
            var path = GroupDescriptors[0].PropertyName;
            var groups = new List<GroupResult>();
            foreach (var item in items)
            {
                var key = PropertyPath.Get(item, path);
                var group = groups.FirstOrDefault(g => Equals(g.Key, key));
                if (group == null)
                {
                    groups.Add(group = new GroupResult(key));
                }
                group.Items.Add(item);
            }
            return groups;
        }
    }

    public class GroupDescriptor
    {
        public string PropertyName { get; set; }
    }

    public class GroupResult
    {
        internal GroupResult(object key)
        {
            Key = key;
        }

        public object Key { get; }
        public IList<object> Items { get; } = new List<object>();
        public int Count => Items.Count;
    }
}

namespace Syncfusion.ListView.XForms
{
    public enum AutoFitMode
    {
        None,
        Height,
        DynamicHeight,
    }

    public enum SelectionMode
    {
        None,
        Single,
        Multiple,
    }

    // Stand-in only: one shown row of a list (an item, or a group header whose ItemData is its GroupResult).
    public class ListViewRow
    {
        internal ListViewRow(object itemData, View view, bool isGroupHeader)
        {
            ItemData = itemData;
            View = view;
            IsGroupHeader = isGroupHeader;
        }

        public object ItemData { get; }
        public View View { get; }
        public bool IsGroupHeader { get; }
    }

    public class ItemTappedEventArgs : EventArgs
    {
        public ItemTappedEventArgs(object itemData, Point position)
        {
            ItemData = itemData;
            Position = position;
        }

        public object ItemData { get; }
        public Point Position { get; }
    }

    public class SwipeStartedEventArgs : EventArgs
    {
        public SwipeStartedEventArgs(object itemData)
        {
            ItemData = itemData;
        }

        public object ItemData { get; }
    }

    public class SwipeEndedEventArgs : EventArgs
    {
        public SwipeEndedEventArgs(object itemData)
        {
            ItemData = itemData;
        }

        public object ItemData { get; }
    }

    public class ResetSwipeEventArgs : EventArgs
    {
    }

    public class ListViewLoadedEventArgs : EventArgs
    {
    }

    public class SfListView : Layout
    {
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(SfListView), null,
            propertyChanged: (b, o, n) => ((SfListView)b).OnItemsSourceChanged((IEnumerable)o, (IEnumerable)n));
        public static readonly BindableProperty SelectionBackgroundColorProperty = BindableProperty.Create(nameof(SelectionBackgroundColor), typeof(Color), typeof(SfListView), Color.Default);

        readonly List<ListViewRow> _rows = new List<ListViewRow>();
        DataTemplate _itemTemplate;
        DataTemplate _groupHeaderTemplate;
        bool _loaded;

        public SfListView()
        {
            DataSource.Changed += (s, e) => Rebuild(true);
        }

        public IEnumerable ItemsSource { get => (IEnumerable)GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }
        public Color SelectionBackgroundColor { get => (Color)GetValue(SelectionBackgroundColorProperty); set => SetValue(SelectionBackgroundColorProperty, value); }
        public global::Syncfusion.DataSource.DataSource DataSource { get; } = new global::Syncfusion.DataSource.DataSource();
        public DataTemplate RightSwipeTemplate { get; set; }
        public DataTemplate LeftSwipeTemplate { get; set; }
        public bool AllowSwiping { get; set; }
        public AutoFitMode AutoFitMode { get; set; }
        public SelectionMode SelectionMode { get; set; } = SelectionMode.Single;
        public double ItemSize { get; set; } = 40;
        public Thickness ItemSpacing { get; set; }
        public double SwipeOffset { get; set; } = 200;
        public double SwipeThreshold { get; set; }

        public DataTemplate ItemTemplate
        {
            get => _itemTemplate;
            set
            {
                _itemTemplate = value;
                Rebuild(false);
            }
        }

        public DataTemplate GroupHeaderTemplate
        {
            get => _groupHeaderTemplate;
            set
            {
                _groupHeaderTemplate = value;
                Rebuild(false);
            }
        }

        // Not in the real control, named by the app's XAML: the swipe template when RightSwipeTemplate is null.
        public DataTemplate ItemSwipeTemplate { get; set; }

        // Stand-in only: the rows in display order, and the item whose swipe view is open.
        public IReadOnlyList<ListViewRow> Rows => _rows;
        public object SwipedItem { get; private set; }
        public View SwipeView { get; private set; }

        public event EventHandler<ItemTappedEventArgs> ItemTapped;
        public event EventHandler<SwipeStartedEventArgs> SwipeStarted;
        public event EventHandler<SwipeEndedEventArgs> SwipeEnded;
        public event EventHandler<ResetSwipeEventArgs> SwipeReset;
        public event EventHandler<ListViewLoadedEventArgs> Loaded;

        public void ResetSwipe(bool canAnimate = true) => CloseSwipe();

        public void SwipeItem(object itemData, double swipeOffset)
        {
            if (Items().Contains(itemData))
            {
                OpenSwipe(itemData, swipeOffset > 0);
            }
        }

        public void RefreshListViewItem(int startIndex = -1, int endIndex = -1, bool canReload = false) => Rebuild(!canReload);

        // Stand-in only: a finger's tap on an item.
        public void SendItemTapped(object item, Point position) => ItemTapped?.Invoke(this, new ItemTappedEventArgs(item, position));

        // Stand-in only: a finger's swipe (right to left) on an item: closes another open item, then opens this one.
        public void SendSwipe(object item)
        {
            if (!AllowSwiping || !Items().Contains(item))
            {
                return;
            }
            if (SwipedItem != null && !Equals(SwipedItem, item))
            {
                CloseSwipe();
                SwipeReset?.Invoke(this, new ResetSwipeEventArgs());
            }
            SwipeStarted?.Invoke(this, new SwipeStartedEventArgs(item));
            if (!Equals(SwipedItem, item))
            {
                OpenSwipe(item, false);
            }
            SwipeEnded?.Invoke(this, new SwipeEndedEventArgs(item));
        }

        void OpenSwipe(object item, bool left)
        {
            CloseSwipe();
            var template = left ? LeftSwipeTemplate ?? RightSwipeTemplate ?? ItemSwipeTemplate : RightSwipeTemplate ?? ItemSwipeTemplate ?? LeftSwipeTemplate;
            SwipedItem = item;
            SwipeView = Templates.Build(template);
            if (SwipeView != null)
            {
                SwipeView.BindingContext = item;
                AddLogicalChild(SwipeView);
            }
        }

        void CloseSwipe()
        {
            RemoveLogicalChild(SwipeView);
            SwipeView = null;
            SwipedItem = null;
        }

        List<object> Items() => ItemsSource?.Cast<object>().ToList() ?? new List<object>();

        void OnItemsSourceChanged(IEnumerable oldSource, IEnumerable newSource)
        {
            if (oldSource is INotifyCollectionChanged oldCollection)
            {
                oldCollection.CollectionChanged -= OnCollectionChanged;
            }
            if (newSource is INotifyCollectionChanged newCollection)
            {
                newCollection.CollectionChanged += OnCollectionChanged;
            }
            Rebuild(true);
        }

        void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e) => Rebuild(true);

        void Rebuild(bool keepViews)
        {
            var old = keepViews ? _rows.Where(r => !r.IsGroupHeader && r.View != null).ToList() : new List<ListViewRow>();
            foreach (var row in _rows)
            {
                RemoveLogicalChild(row.View);
            }
            _rows.Clear();
            var items = Items();
            if (DataSource.GroupDescriptors.Count > 0)
            {
                foreach (var group in DataSource.Group(items))
                {
                    if (GroupHeaderTemplate != null)
                    {
                        AddRow(group, Templates.Build(GroupHeaderTemplate), true);
                    }
                    foreach (var item in group.Items)
                    {
                        AddItemRow(item, old);
                    }
                }
            }
            else
            {
                items.ForEach(item => AddItemRow(item, old));
            }
            if (SwipedItem != null && !items.Contains(SwipedItem))
            {
                CloseSwipe();
            }
            if (!_loaded && _rows.Count > 0)
            {
                _loaded = true;
                Device.BeginInvokeOnMainThread(() => Loaded?.Invoke(this, new ListViewLoadedEventArgs()));
            }
        }

        void AddItemRow(object item, List<ListViewRow> old)
        {
            var kept = old.FirstOrDefault(r => ReferenceEquals(r.ItemData, item));
            old.Remove(kept);
            AddRow(item, kept != null ? kept.View : Templates.Build(ItemTemplate), false);
        }

        void AddRow(object item, View view, bool isGroupHeader)
        {
            if (view != null)
            {
                view.BindingContext = item;
                AddLogicalChild(view);
            }
            _rows.Add(new ListViewRow(item, view, isGroupHeader));
        }
    }
}
