// Stand-in for Syncfusion Essential Studio for Xamarin: the helpers the controls share. Nothing draws:
// a control keeps its properties, parents the views it holds (so BindingContext, x:Name lookups and
// dynamic resources reach them) and raises its events; the text screen reads it and plays the finger.
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using Xamarin.Forms;

namespace Syncfusion
{
    // Reads a property path ("Name", "Device.Name") from an item; an empty path is the item itself.
    internal static class PropertyPath
    {
        public static object Get(object item, string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return item;
            }
            foreach (var part in path.Split('.'))
            {
                var property = item?.GetType().GetProperty(part.Trim(), BindingFlags.Public | BindingFlags.Instance);
                if (property == null)
                {
                    return null;
                }
                item = property.GetValue(item);
            }
            return item;
        }
    }

    internal static class Templates
    {
        // Builds a template's view: a ViewCell root gives its View (taken out of the cell), a View root is used as is.
        public static View Build(DataTemplate template)
        {
            var content = template?.CreateContent();
            if (content is ViewCell cell)
            {
                var view = cell.View;
                cell.View = null;
                return view;
            }
            return content as View;
        }
    }

    // A collection whose items are logical children of its owner (AddLogicalChild is protected, so the owner hands it over).
    internal sealed class ChildCollection<T> : ObservableCollection<T> where T : Element
    {
        readonly Action<Element> _add;
        readonly Action<Element> _remove;

        public ChildCollection(Action<Element> add, Action<Element> remove)
        {
            _add = add;
            _remove = remove;
        }

        protected override void InsertItem(int index, T item)
        {
            base.InsertItem(index, item);
            _add(item);
        }

        protected override void RemoveItem(int index)
        {
            var item = this[index];
            base.RemoveItem(index);
            _remove(item);
        }

        protected override void SetItem(int index, T item)
        {
            _remove(this[index]);
            base.SetItem(index, item);
            _add(item);
        }

        protected override void ClearItems()
        {
            var items = this.ToList();
            base.ClearItems();
            items.ForEach(_remove);
        }
    }
}

namespace Syncfusion.XForms.Themes
{
    // Stand-in for the Syncfusion theme dictionaries merged by ThemeResources/DarkTheme.xaml and LightTheme.xaml:
    // empty, so they define none of the app's keys.
    public class DarkTheme : ResourceDictionary
    {
    }

    public class LightTheme : ResourceDictionary
    {
    }
}
