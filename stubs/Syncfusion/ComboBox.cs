// Stand-in for Syncfusion SfComboBox (Syncfusion.XForms.ComboBox): a DataSource, the paths that show and
// value its items, and SelectedItem, which raises SelectionChanged after every actual change, also one made
// from code (null over null, or an equal value, raises nothing). SelectedValue is worked out on each read:
// the SelectedValuePath property of SelectedItem, or the item itself when the path is empty. A value that
// is not in DataSource is just stored. Nothing draws: the text screen picks an item by setting SelectedItem.
using System;
using System.Collections;
using Xamarin.Forms;

namespace Syncfusion.XForms.ComboBox
{
    public enum SuggestionBoxPlacement
    {
        Top,
        Bottom,
    }

    public class SelectionChangedEventArgs : EventArgs
    {
        public SelectionChangedEventArgs(object value)
        {
            Value = value;
        }

        public object Value { get; }
    }

    public class SfComboBox : View
    {
        public static readonly BindableProperty DataSourceProperty = BindableProperty.Create(nameof(DataSource), typeof(IEnumerable), typeof(SfComboBox), null);
        public static readonly BindableProperty SelectedItemProperty = BindableProperty.Create(nameof(SelectedItem), typeof(object), typeof(SfComboBox), null,
            propertyChanged: (b, o, n) => ((SfComboBox)b).SelectionChanged?.Invoke(b, new SelectionChangedEventArgs(n)));
        public static readonly BindableProperty TextColorProperty = BindableProperty.Create(nameof(TextColor), typeof(Color), typeof(SfComboBox), Color.Default);

        public IEnumerable DataSource { get => (IEnumerable)GetValue(DataSourceProperty); set => SetValue(DataSourceProperty, value); }
        public object SelectedItem { get => GetValue(SelectedItemProperty); set => SetValue(SelectedItemProperty, value); }
        public Color TextColor { get => (Color)GetValue(TextColorProperty); set => SetValue(TextColorProperty, value); }
        public string DisplayMemberPath { get; set; }
        public string SelectedValuePath { get; set; }
        public string Watermark { get; set; }
        public double MaximumDropDownHeight { get; set; } = 400;
        public SuggestionBoxPlacement SuggestionBoxPlacement { get; set; } = SuggestionBoxPlacement.Bottom;

        public object SelectedValue => SelectedItem == null ? null : PropertyPath.Get(SelectedItem, SelectedValuePath);

        public event EventHandler<SelectionChangedEventArgs> SelectionChanged;
    }
}
