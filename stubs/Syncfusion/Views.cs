// Stand-in for the Syncfusion controls that only show or hold things: SfBusyIndicator, SfTextInputLayout,
// SfTabView/SfTabItem, SfNavigationDrawer, SfCircularProgressBar and SfDataGrid. Nothing draws: each keeps its
// properties, and the views it holds are logical children so bindings, x:Name lookups and dynamic resources
// reach them.
using System.Collections;
using System.Collections.Generic;
using Xamarin.Forms;

namespace Syncfusion.SfBusyIndicator.XForms
{
    public enum AnimationTypes
    {
        Ball,
        ECG,
    }

    public class SfBusyIndicator : View
    {
        public static readonly BindableProperty TextColorProperty = BindableProperty.Create(nameof(TextColor), typeof(Color), typeof(SfBusyIndicator), Color.Default);

        public Color TextColor { get => (Color)GetValue(TextColorProperty); set => SetValue(TextColorProperty, value); }
        public bool IsBusy { get; set; } = true;
        public AnimationTypes AnimationType { get; set; }
        public int ViewBoxWidth { get; set; }
        public int ViewBoxHeight { get; set; }
        public double Duration { get; set; }
        public string Title { get; set; }
    }
}

namespace Syncfusion.XForms.TextInputLayout
{
    // The single view written inside it (an Entry) is its InputView.
    [ContentProperty("InputView")]
    public class SfTextInputLayout : View
    {
        View _inputView;

        public string Hint { get; set; }
        public string HelperText { get; set; }
        public bool EnablePasswordVisibilityToggle { get; set; }

        public View InputView
        {
            get => _inputView;
            set
            {
                RemoveLogicalChild(_inputView);
                _inputView = value;
                AddLogicalChild(value);
            }
        }
    }
}

namespace Syncfusion.XForms.TabView
{
    // The SfTabItems written inside it are its Items; SelectedIndex is the tab shown (the text screen's tap on a tab sets it).
    [ContentProperty("Items")]
    public class SfTabView : View
    {
        public SfTabView()
        {
            Items = new ChildCollection<SfTabItem>(AddLogicalChild, RemoveLogicalChild);
        }

        public IList<SfTabItem> Items { get; }
        public int SelectedIndex { get; set; }
    }

    public class SfTabItem : View
    {
        View _content;

        public string Title { get; set; }

        public View Content
        {
            get => _content;
            set
            {
                RemoveLogicalChild(_content);
                _content = value;
                AddLogicalChild(value);
            }
        }
    }
}

namespace Syncfusion.SfNavigationDrawer.XForms
{
    // ContentView is the page under the drawer; the header and content views are the drawer (the app's menu).
    public class SfNavigationDrawer : View
    {
        View _contentView;
        View _drawerHeaderView;
        View _drawerContentView;

        public bool IsOpen { get; set; }
        public double DrawerWidth { get; set; } = 200;
        public double DrawerHeaderHeight { get; set; } = 100;
        public double DrawerFooterHeight { get; set; }

        public View ContentView { get => _contentView; set => _contentView = Replace(_contentView, value); }
        public View DrawerHeaderView { get => _drawerHeaderView; set => _drawerHeaderView = Replace(_drawerHeaderView, value); }
        public View DrawerContentView { get => _drawerContentView; set => _drawerContentView = Replace(_drawerContentView, value); }

        public void ToggleDrawer() => IsOpen = !IsOpen;

        View Replace(View old, View value)
        {
            RemoveLogicalChild(old);
            AddLogicalChild(value);
            return value;
        }
    }
}

namespace Syncfusion.XForms.ProgressBar
{
    public class SfCircularProgressBar : View
    {
        public double Progress { get; set; }
        public bool IsIndeterminate { get; set; }
    }
}

namespace Syncfusion.SfDataGrid.XForms
{
    // Its rows are the items of ItemsSource; it has no columns of its own.
    public class SfDataGrid : View
    {
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(SfDataGrid), null);

        public IEnumerable ItemsSource { get => (IEnumerable)GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }
    }
}
