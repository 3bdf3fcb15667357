// Stand-in for Xamarin.Forms: bindable properties, bindable objects and the binding engine
// (path, mode, StringFormat, Source; default modes; BindingContext inheritance; dynamic resources).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Xamarin.Forms
{
    public enum BindingMode
    {
        Default,
        TwoWay,
        OneWay,
        OneWayToSource,
        OneTime,
    }

    public interface IValueConverter
    {
        object Convert(object value, Type targetType, object parameter, CultureInfo culture);
        object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture);
    }

    public sealed class BindableProperty
    {
        public delegate void BindingPropertyChangedDelegate(BindableObject bindable, object oldValue, object newValue);

        BindableProperty(string propertyName, Type returnType, Type declaringType, object defaultValue, BindingMode defaultBindingMode, BindingPropertyChangedDelegate propertyChanged)
        {
            PropertyName = propertyName;
            ReturnType = returnType;
            DeclaringType = declaringType;
            DefaultValue = defaultValue ?? (returnType.IsValueType ? Activator.CreateInstance(returnType) : null);
            DefaultBindingMode = defaultBindingMode == BindingMode.Default ? BindingMode.OneWay : defaultBindingMode;
            PropertyChanged = propertyChanged;
        }

        public string PropertyName { get; }
        public Type ReturnType { get; }
        public Type DeclaringType { get; }
        public object DefaultValue { get; }
        public BindingMode DefaultBindingMode { get; }
        internal BindingPropertyChangedDelegate PropertyChanged { get; }

        public static BindableProperty Create(string propertyName, Type returnType, Type declaringType, object defaultValue = null,
            BindingMode defaultBindingMode = BindingMode.OneWay, BindingPropertyChangedDelegate propertyChanged = null)
        {
            return new BindableProperty(propertyName, returnType, declaringType, defaultValue, defaultBindingMode, propertyChanged);
        }

        public static BindableProperty CreateAttached(string propertyName, Type returnType, Type declaringType, object defaultValue = null,
            BindingMode defaultBindingMode = BindingMode.OneWay, BindingPropertyChangedDelegate propertyChanged = null)
        {
            return new BindableProperty(propertyName, returnType, declaringType, defaultValue, defaultBindingMode, propertyChanged);
        }

        public override string ToString() => DeclaringType.Name + "." + PropertyName;
    }

    public abstract class BindableObject : INotifyPropertyChanged
    {
        public static readonly BindableProperty BindingContextProperty = BindableProperty.Create(nameof(BindingContext), typeof(object), typeof(BindableObject), null,
            propertyChanged: (b, o, n) => b.OnBindingContextChanged());

        internal sealed class Slot
        {
            public object Value;
            public bool IsSet;
            public bool FromStyle;
            public BindingExpression Binding;
            public string DynamicKey;
        }

        readonly Dictionary<BindableProperty, Slot> _slots = new Dictionary<BindableProperty, Slot>();
        internal readonly List<BindingExpression> Observers = new List<BindingExpression>();
        bool _contextInherited = true;

        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler BindingContextChanged;

        public object BindingContext
        {
            get => GetValue(BindingContextProperty);
            set
            {
                _contextInherited = false;
                SetValue(BindingContextProperty, value);
            }
        }

        public static void SetInheritedBindingContext(BindableObject bindable, object value)
        {
            if (bindable == null || !bindable._contextInherited)
            {
                return;
            }
            bindable.SetValueCore(BindingContextProperty, value, SetFrom.Inherited);
        }

        public object GetValue(BindableProperty property)
        {
            return _slots.TryGetValue(property, out var slot) && slot.IsSet ? slot.Value : property.DefaultValue;
        }

        public void SetValue(BindableProperty property, object value) => SetValueCore(property, value, SetFrom.Local);

        public bool IsSet(BindableProperty property) => _slots.TryGetValue(property, out var slot) && slot.IsSet;

        internal enum SetFrom { Local, Binding, Style, Dynamic, Inherited }

        internal void SetValueCore(BindableProperty property, object value, SetFrom from)
        {
            value = TypeConversion.Convert(value, property.ReturnType);
            var slot = GetSlot(property);
            if (from == SetFrom.Style && slot.IsSet && !slot.FromStyle)
            {
                return;
            }
            if (from == SetFrom.Local)
            {
                slot.DynamicKey = null;
                if (slot.Binding != null && (slot.Binding.Mode == BindingMode.OneWay || slot.Binding.Mode == BindingMode.OneTime))
                {
                    slot.Binding.Detach();
                    slot.Binding = null;
                }
            }
            var old = slot.IsSet ? slot.Value : property.DefaultValue;
            slot.Value = value;
            slot.IsSet = true;
            slot.FromStyle = from == SetFrom.Style;
            if (!Equals(old, value))
            {
                Changed(property, old, value);
            }
            if (from != SetFrom.Binding && slot.Binding != null && (slot.Binding.Mode == BindingMode.TwoWay || slot.Binding.Mode == BindingMode.OneWayToSource))
            {
                slot.Binding.UpdateSource(value);
            }
        }

        void Changed(BindableProperty property, object old, object value)
        {
            property.PropertyChanged?.Invoke(this, old, value);
            OnPropertyChanged(property.PropertyName);
        }

        Slot GetSlot(BindableProperty property)
        {
            if (!_slots.TryGetValue(property, out var slot))
            {
                _slots[property] = slot = new Slot();
            }
            return slot;
        }

        public void SetBinding(BindableProperty targetProperty, BindingBase binding)
        {
            RemoveBinding(targetProperty);
            var expression = new BindingExpression((Binding)binding, this, targetProperty, null);
            GetSlot(targetProperty).Binding = expression;
            expression.Apply(BindingContext);
        }

        public void RemoveBinding(BindableProperty property)
        {
            if (_slots.TryGetValue(property, out var slot) && slot.Binding != null)
            {
                slot.Binding.Detach();
                slot.Binding = null;
            }
        }

        public void SetDynamicResource(BindableProperty property, string key)
        {
            GetSlot(property).DynamicKey = key;
            ApplyDynamicResource(property, key);
        }

        public void RemoveDynamicResource(BindableProperty property)
        {
            if (_slots.TryGetValue(property, out var slot))
            {
                slot.DynamicKey = null;
            }
        }

        internal void ApplyDynamicResources()
        {
            foreach (var pair in _slots.Where(p => p.Value.DynamicKey != null).ToList())
            {
                ApplyDynamicResource(pair.Key, pair.Value.DynamicKey);
            }
        }

        void ApplyDynamicResource(BindableProperty property, string key)
        {
            if (ResourceLookup.TryFind(this, key, out var value))
            {
                var slot = GetSlot(property);
                var keep = slot.DynamicKey;
                SetValueCore(property, value, SetFrom.Dynamic);
                slot.DynamicKey = keep;
            }
        }

        internal virtual BindableObject ResourceParent => null;

        protected virtual void OnBindingContextChanged()
        {
            var context = BindingContext;
            foreach (var slot in _slots.Values.Where(s => s.Binding != null).ToList())
            {
                slot.Binding.Apply(context);
            }
            foreach (var observer in Observers.ToList())
            {
                observer.Apply(context);
            }
            BindingContextChanged?.Invoke(this, EventArgs.Empty);
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    public abstract class BindingBase
    {
        public BindingMode Mode { get; set; }
        public string StringFormat { get; set; }
    }

    public sealed class Binding : BindingBase
    {
        public Binding()
        {
        }

        public Binding(string path, BindingMode mode = BindingMode.Default, IValueConverter converter = null, object converterParameter = null,
            string stringFormat = null, object source = null)
        {
            Path = path;
            Mode = mode;
            Converter = converter;
            ConverterParameter = converterParameter;
            StringFormat = stringFormat;
            Source = source;
        }

        public string Path { get; set; }
        public IValueConverter Converter { get; set; }
        public object ConverterParameter { get; set; }
        public object Source { get; set; }
    }

    // Follows a binding path from its source, listening to every object on the way, and pushes the
    // value to a bindable property (or to a callback, for triggers); TwoWay writes back.
    internal sealed class BindingExpression
    {
        readonly Binding _binding;
        readonly BindableObject _target;
        readonly BindableProperty _property;
        readonly Action<object> _sink;
        readonly List<(INotifyPropertyChanged Source, PropertyChangedEventHandler Handler)> _listening = new List<(INotifyPropertyChanged, PropertyChangedEventHandler)>();
        object _context;
        object _leafOwner;
        PropertyInfo _leafProperty;

        public BindingExpression(Binding binding, BindableObject target, BindableProperty property, Action<object> sink)
        {
            _binding = binding;
            _target = target;
            _property = property;
            _sink = sink;
        }

        public BindingMode Mode => _binding.Mode != BindingMode.Default ? _binding.Mode : _property?.DefaultBindingMode ?? BindingMode.OneWay;

        public void Apply(object context)
        {
            _context = context;
            Detach();
            object value = Evaluate(_binding.Source ?? context, out bool resolved);
            if (Mode == BindingMode.OneWayToSource)
            {
                return;
            }
            if (_sink != null)
            {
                _sink(resolved ? value : null);
                return;
            }
            if (!resolved)
            {
                value = _property.DefaultValue;
            }
            else
            {
                if (_binding.Converter != null)
                {
                    value = _binding.Converter.Convert(value, _property.ReturnType, _binding.ConverterParameter, CultureInfo.CurrentCulture);
                }
                if (_binding.StringFormat != null && (_property.ReturnType == typeof(string) || _property.ReturnType == typeof(object)))
                {
                    value = string.Format(CultureInfo.CurrentCulture, _binding.StringFormat, value);
                }
            }
            _target.SetValueCore(_property, value, BindableObject.SetFrom.Binding);
        }

        object Evaluate(object source, out bool resolved)
        {
            resolved = false;
            _leafOwner = null;
            _leafProperty = null;
            var parts = string.IsNullOrWhiteSpace(_binding.Path) || _binding.Path.Trim() == "."
                ? new string[0]
                : _binding.Path.Split('.').Select(p => p.Trim()).ToArray();
            object current = source;
            for (int i = 0; i < parts.Length; i++)
            {
                if (current == null)
                {
                    return null;
                }
                Listen(current, parts[i]);
                var property = current.GetType().GetProperty(parts[i], BindingFlags.Public | BindingFlags.Instance);
                if (property == null)
                {
                    return null;
                }
                _leafOwner = current;
                _leafProperty = property;
                current = property.GetValue(current);
            }
            resolved = source != null;
            return current;
        }

        void Listen(object source, string part)
        {
            if (source is INotifyPropertyChanged notifier)
            {
                PropertyChangedEventHandler handler = (s, e) =>
                {
                    if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == part)
                    {
                        Apply(_context);
                    }
                };
                notifier.PropertyChanged += handler;
                _listening.Add((notifier, handler));
            }
        }

        public void UpdateSource(object value)
        {
            if (_leafOwner == null || _leafProperty == null || !_leafProperty.CanWrite)
            {
                return;
            }
            if (_binding.Converter != null)
            {
                value = _binding.Converter.ConvertBack(value, _leafProperty.PropertyType, _binding.ConverterParameter, CultureInfo.CurrentCulture);
            }
            _leafProperty.SetValue(_leafOwner, TypeConversion.Convert(value, _leafProperty.PropertyType));
        }

        public void Detach()
        {
            foreach (var (source, handler) in _listening)
            {
                source.PropertyChanged -= handler;
            }
            _listening.Clear();
        }
    }

    // Looks a resource key up from an element through its parents to the application.
    internal static class ResourceLookup
    {
        public static bool TryFind(BindableObject start, string key, out object value)
        {
            for (var current = start; current != null; current = current.ResourceParent)
            {
                ResourceDictionary resources = current is VisualElement ve ? ve.ResourcesOrNull
                    : current is Application app ? app.ResourcesOrNull : null;
                if (resources != null && resources.TryGetValue(key, out value))
                {
                    return true;
                }
                if (current is Application)
                {
                    value = null;
                    return false;
                }
            }
            var application = Application.Current;
            if (application?.ResourcesOrNull != null && application.ResourcesOrNull.TryGetValue(key, out value))
            {
                return true;
            }
            value = null;
            return false;
        }
    }
}
