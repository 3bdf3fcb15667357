// Stand-in for Xamarin.Forms: data templates (from code or from XAML) that build list items and popups.
using System;

namespace Xamarin.Forms
{
    public class DataTemplate
    {
        readonly Func<object> _loadTemplate;

        public DataTemplate()
        {
        }

        public DataTemplate(Func<object> loadTemplate)
        {
            _loadTemplate = loadTemplate;
        }

        public DataTemplate(Type type) : this(() => Activator.CreateInstance(type))
        {
        }

        public object CreateContent() => _loadTemplate?.Invoke();
    }
}
