// Stand-in for Syncfusion SfPicker (Syncfusion.SfPicker.XForms) in dialog mode: its items, open state and
// selection. A finger choosing an item and pressing OK is SendOkButtonClicked. Nothing draws.
using System;
using System.Collections;
using Xamarin.Forms;

namespace Syncfusion.SfPicker.XForms
{
    public enum PickerMode
    {
        Default,
        Dialog,
    }

    public class SelectionChangedEventArgs : EventArgs
    {
        public SelectionChangedEventArgs(object oldValue, object newValue)
        {
            OldValue = oldValue;
            NewValue = newValue;
        }

        public object OldValue { get; }
        public object NewValue { get; }
    }

    public class SfPicker : View
    {
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(SfPicker), null);

        public IEnumerable ItemsSource { get => (IEnumerable)GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }
        public DataTemplate ItemTemplate { get; set; }
        public bool IsOpen { get; set; }
        public double PickerWidth { get; set; }
        public PickerMode PickerMode { get; set; }
        public string HeaderText { get; set; }
        public bool ShowHeader { get; set; } = true;
        public bool ShowFooter { get; set; }
        public Color BorderColor { get; set; }
        public Color SelectedItemTextColor { get; set; }
        public Color UnSelectedItemTextColor { get; set; }
        public FontAttributes SelectedItemFontAttribute { get; set; }
        public object SelectedItem { get; set; }

        public event EventHandler<SelectionChangedEventArgs> OkButtonClicked;

        // Stand-in only: a finger choosing item and pressing OK: it becomes SelectedItem, OkButtonClicked is raised, the dialog closes.
        public void SendOkButtonClicked(object item)
        {
            var old = SelectedItem;
            SelectedItem = item;
            OkButtonClicked?.Invoke(this, new SelectionChangedEventArgs(old, item));
            IsOpen = false;
        }
    }
}
