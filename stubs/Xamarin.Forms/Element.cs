// Stand-in for Xamarin.Forms: the element tree (parents, logical children, name scopes), visual elements,
// resources, styles, data triggers and behaviors.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;

namespace Xamarin.Forms
{
    internal sealed class NameScope
    {
        readonly Dictionary<string, object> _names = new Dictionary<string, object>();

        public NameScope Parent { get; set; }

        public void Register(string name, object item)
        {
            if (_names.ContainsKey(name))
            {
                throw new ArgumentException($"An element with the name \"{name}\" already exists in this NameScope");
            }
            _names[name] = item;
        }

        public object Find(string name)
        {
            for (var scope = this; scope != null; scope = scope.Parent)
            {
                if (scope._names.TryGetValue(name, out var item))
                {
                    return item;
                }
            }
            return null;
        }
    }

    public static class NameScopeExtensions
    {
        public static T FindByName<T>(this Element element, string name) => (T)element.FindByName(name);
    }

    public abstract class Element : BindableObject
    {
        Element _parent;
        readonly List<Element> _logicalChildren = new List<Element>();
        internal NameScope NameScope;

        public string StyleId { get; set; }

        public Element Parent
        {
            get => _parent;
            set
            {
                if (_parent == value)
                {
                    return;
                }
                _parent = value;
                OnParentSet();
            }
        }

        internal override BindableObject ResourceParent => _parent;

        public IReadOnlyList<Element> LogicalChildren => _logicalChildren;

        protected void AddLogicalChild(Element child) => AddChild(child);

        protected void RemoveLogicalChild(Element child) => RemoveChild(child);

        internal void AddChild(Element child)
        {
            if (child == null)
            {
                return;
            }
            if (!_logicalChildren.Contains(child))
            {
                _logicalChildren.Add(child);
            }
            child.Parent = this;
        }

        internal void RemoveChild(Element child)
        {
            if (child != null && _logicalChildren.Remove(child) && child.Parent == this)
            {
                child.Parent = null;
            }
        }

        protected virtual void OnParentSet()
        {
            SetInheritedBindingContext(this, _parent?.BindingContext);
            ApplyDynamicResourcesDeep();
        }

        internal void ApplyDynamicResourcesDeep()
        {
            ApplyDynamicResources();
            foreach (var child in _logicalChildren.ToList())
            {
                child.ApplyDynamicResourcesDeep();
            }
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            foreach (var child in _logicalChildren.ToList())
            {
                SetInheritedBindingContext(child, BindingContext);
            }
        }

        public object FindByName(string name)
        {
            for (Element element = this; element != null; element = element._parent)
            {
                if (element.NameScope != null)
                {
                    return element.NameScope.Find(name);
                }
            }
            return null;
        }
    }

    // Keeps the items of a children-like collection parented to their owner.
    internal sealed class ElementCollection<T> : ObservableCollection<T> where T : class
    {
        readonly Element _owner;

        public ElementCollection(Element owner)
        {
            _owner = owner;
        }

        protected override void InsertItem(int index, T item)
        {
            base.InsertItem(index, item);
            _owner.AddChild(item as Element);
        }

        protected override void RemoveItem(int index)
        {
            var item = this[index];
            base.RemoveItem(index);
            _owner.RemoveChild(item as Element);
        }

        protected override void SetItem(int index, T item)
        {
            _owner.RemoveChild(this[index] as Element);
            base.SetItem(index, item);
            _owner.AddChild(item as Element);
        }

        protected override void ClearItems()
        {
            foreach (var item in this.ToList())
            {
                _owner.RemoveChild(item as Element);
            }
            base.ClearItems();
        }
    }

    public class VisualElement : Element
    {
        public static readonly BindableProperty IsVisibleProperty = BindableProperty.Create(nameof(IsVisible), typeof(bool), typeof(VisualElement), true);
        public static readonly BindableProperty IsEnabledProperty = BindableProperty.Create(nameof(IsEnabled), typeof(bool), typeof(VisualElement), true);
        public static readonly BindableProperty BackgroundColorProperty = BindableProperty.Create(nameof(BackgroundColor), typeof(Color), typeof(VisualElement), Color.Default);
        public static readonly BindableProperty WidthRequestProperty = BindableProperty.Create(nameof(WidthRequest), typeof(double), typeof(VisualElement), -1d);
        public static readonly BindableProperty HeightRequestProperty = BindableProperty.Create(nameof(HeightRequest), typeof(double), typeof(VisualElement), -1d);
        public static readonly BindableProperty MinimumHeightRequestProperty = BindableProperty.Create(nameof(MinimumHeightRequest), typeof(double), typeof(VisualElement), -1d);
        public static readonly BindableProperty MinimumWidthRequestProperty = BindableProperty.Create(nameof(MinimumWidthRequest), typeof(double), typeof(VisualElement), -1d);
        public static readonly BindableProperty OpacityProperty = BindableProperty.Create(nameof(Opacity), typeof(double), typeof(VisualElement), 1d);
        public static readonly BindableProperty InputTransparentProperty = BindableProperty.Create(nameof(InputTransparent), typeof(bool), typeof(VisualElement), false);
        public static readonly BindableProperty StyleProperty = BindableProperty.Create(nameof(Style), typeof(Style), typeof(VisualElement), null,
            propertyChanged: (b, o, n) =>
            {
                ((Style)o)?.UnApply(b);
                ((Style)n)?.Apply(b);
            });

        ResourceDictionary _resources;
        double _width = -1;
        double _height = -1;

        public VisualElement()
        {
            var behaviors = new ObservableCollection<Behavior>();
            behaviors.CollectionChanged += (s, e) => Attach(e, (Behavior b) => b.AttachTo(this), b => b.DetachFrom(this));
            Behaviors = behaviors;
            var triggers = new ObservableCollection<TriggerBase>();
            triggers.CollectionChanged += (s, e) => Attach(e, (TriggerBase t) => t.AttachTo(this), t => t.DetachFrom(this));
            Triggers = triggers;
        }

        static void Attach<T>(NotifyCollectionChangedEventArgs e, Action<T> attach, Action<T> detach)
        {
            foreach (T item in e.OldItems ?? new List<T>())
            {
                detach(item);
            }
            foreach (T item in e.NewItems ?? new List<T>())
            {
                attach(item);
            }
        }

        public bool IsVisible { get => (bool)GetValue(IsVisibleProperty); set => SetValue(IsVisibleProperty, value); }
        public bool IsEnabled { get => (bool)GetValue(IsEnabledProperty); set => SetValue(IsEnabledProperty, value); }
        public Color BackgroundColor { get => (Color)GetValue(BackgroundColorProperty); set => SetValue(BackgroundColorProperty, value); }
        public double WidthRequest { get => (double)GetValue(WidthRequestProperty); set => SetValue(WidthRequestProperty, value); }
        public double HeightRequest { get => (double)GetValue(HeightRequestProperty); set => SetValue(HeightRequestProperty, value); }
        public double MinimumHeightRequest { get => (double)GetValue(MinimumHeightRequestProperty); set => SetValue(MinimumHeightRequestProperty, value); }
        public double MinimumWidthRequest { get => (double)GetValue(MinimumWidthRequestProperty); set => SetValue(MinimumWidthRequestProperty, value); }
        public double Opacity { get => (double)GetValue(OpacityProperty); set => SetValue(OpacityProperty, value); }
        public bool InputTransparent { get => (bool)GetValue(InputTransparentProperty); set => SetValue(InputTransparentProperty, value); }
        public Style Style { get => (Style)GetValue(StyleProperty); set => SetValue(StyleProperty, value); }
        public IList<Behavior> Behaviors { get; }
        public IList<TriggerBase> Triggers { get; }

        // Nothing draws here: an element is as wide as its page, which the screen allocates.
        public double Width => _width >= 0 ? _width : (Parent as VisualElement)?.Width ?? -1;
        public double Height => _height >= 0 ? _height : (Parent as VisualElement)?.Height ?? -1;

        public ResourceDictionary Resources
        {
            get => _resources ?? (Resources = new ResourceDictionary());
            set
            {
                if (_resources != null)
                {
                    _resources.ValuesChanged -= OnResourcesChanged;
                }
                _resources = value;
                if (_resources != null)
                {
                    _resources.ValuesChanged += OnResourcesChanged;
                }
                ApplyDynamicResourcesDeep();
            }
        }

        internal ResourceDictionary ResourcesOrNull => _resources;

        void OnResourcesChanged(object sender, EventArgs e) => ApplyDynamicResourcesDeep();

        public event EventHandler<FocusEventArgs> Focused;

        public bool Focus()
        {
            Focused?.Invoke(this, new FocusEventArgs(this, true));
            return true;
        }

        internal void Allocate(double width, double height)
        {
            _width = width;
            _height = height;
            OnSizeAllocated(width, height);
        }

        protected virtual void OnSizeAllocated(double width, double height)
        {
        }
    }

    public class View : VisualElement
    {
        public static readonly BindableProperty HorizontalOptionsProperty = BindableProperty.Create(nameof(HorizontalOptions), typeof(LayoutOptions), typeof(View), LayoutOptions.Fill);
        public static readonly BindableProperty VerticalOptionsProperty = BindableProperty.Create(nameof(VerticalOptions), typeof(LayoutOptions), typeof(View), LayoutOptions.Fill);
        public static readonly BindableProperty MarginProperty = BindableProperty.Create(nameof(Margin), typeof(Thickness), typeof(View), default(Thickness));

        public LayoutOptions HorizontalOptions { get => (LayoutOptions)GetValue(HorizontalOptionsProperty); set => SetValue(HorizontalOptionsProperty, value); }
        public LayoutOptions VerticalOptions { get => (LayoutOptions)GetValue(VerticalOptionsProperty); set => SetValue(VerticalOptionsProperty, value); }
        public Thickness Margin { get => (Thickness)GetValue(MarginProperty); set => SetValue(MarginProperty, value); }
        public IList<IGestureRecognizer> GestureRecognizers { get; } = new ObservableCollection<IGestureRecognizer>();
    }

    public interface IGestureRecognizer
    {
    }

    public class TappedEventArgs : EventArgs
    {
        public TappedEventArgs(object parameter)
        {
            Parameter = parameter;
        }

        public object Parameter { get; }
    }

    public sealed class TapGestureRecognizer : Element, IGestureRecognizer
    {
        public object CommandParameter { get; set; }
        public event EventHandler Tapped;

        public void SendTapped(View sender) => Tapped?.Invoke(sender, new TappedEventArgs(CommandParameter));
    }

    public class ResourceDictionary : IEnumerable<KeyValuePair<string, object>>
    {
        readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        readonly ObservableCollection<ResourceDictionary> _merged = new ObservableCollection<ResourceDictionary>();

        public ResourceDictionary()
        {
            _merged.CollectionChanged += (s, e) =>
            {
                foreach (ResourceDictionary d in e.OldItems ?? new List<ResourceDictionary>())
                {
                    d.ValuesChanged -= OnMergedChanged;
                }
                foreach (ResourceDictionary d in e.NewItems ?? new List<ResourceDictionary>())
                {
                    d.ValuesChanged += OnMergedChanged;
                }
                OnValuesChanged();
            };
        }

        internal event EventHandler ValuesChanged;

        void OnMergedChanged(object sender, EventArgs e) => OnValuesChanged();

        void OnValuesChanged() => ValuesChanged?.Invoke(this, EventArgs.Empty);

        public ICollection<ResourceDictionary> MergedDictionaries => _merged;
        public int Count => _values.Count;
        public ICollection<string> Keys => _values.Keys;

        public object this[string index]
        {
            get
            {
                if (TryGetValue(index, out var value))
                {
                    return value;
                }
                throw new KeyNotFoundException($"The resource '{index}' is not present in the dictionary.");
            }
            set
            {
                _values[index] = value;
                OnValuesChanged();
            }
        }

        public void Add(string key, object value)
        {
            _values.Add(key, value);
            OnValuesChanged();
        }

        public void Add(Style style) => Add(style.TargetType.FullName, style);

        public bool Remove(string key)
        {
            var removed = _values.Remove(key);
            OnValuesChanged();
            return removed;
        }

        public bool ContainsKey(string key) => _values.ContainsKey(key);

        public bool TryGetValue(string key, out object value)
        {
            if (_values.TryGetValue(key, out value))
            {
                return true;
            }
            foreach (var dictionary in _merged.Reverse())
            {
                if (dictionary.TryGetValue(key, out value))
                {
                    return true;
                }
            }
            return false;
        }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => _values.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    // Marks a setter value that follows a resource key ({DynamicResource} in a setter).
    internal sealed class DynamicResourceValue
    {
        public DynamicResourceValue(string key)
        {
            Key = key;
        }

        public string Key { get; }
    }

    [ContentProperty("Value")]
    public sealed class Setter
    {
        public BindableProperty Property { get; set; }
        public object Value { get; set; }

        internal object Apply(BindableObject target, bool fromStyle)
        {
            var old = target.GetValue(Property);
            if (Value is DynamicResourceValue dynamic)
            {
                target.SetDynamicResource(Property, dynamic.Key);
            }
            else
            {
                target.SetValueCore(Property, Value, fromStyle ? BindableObject.SetFrom.Style : BindableObject.SetFrom.Local);
            }
            return old;
        }
    }

    [ContentProperty("Setters")]
    public sealed class Style
    {
        public Style()
        {
        }

        public Style(Type targetType)
        {
            TargetType = targetType;
        }

        public Type TargetType { get; set; }
        public Style BasedOn { get; set; }
        public IList<Setter> Setters { get; } = new List<Setter>();
        public IList<TriggerBase> Triggers { get; } = new List<TriggerBase>();

        internal void Apply(BindableObject target)
        {
            BasedOn?.Apply(target);
            foreach (var setter in Setters)
            {
                setter.Apply(target, true);
            }
            foreach (var trigger in Triggers)
            {
                trigger.AttachTo(target);
            }
        }

        internal void UnApply(BindableObject target)
        {
            foreach (var trigger in Triggers)
            {
                trigger.DetachFrom(target);
            }
        }
    }

    [ContentProperty("Setters")]
    public abstract class TriggerBase : BindableObject
    {
        public Type TargetType { get; set; }
        public IList<Setter> Setters { get; } = new List<Setter>();

        internal abstract void AttachTo(BindableObject target);
        internal abstract void DetachFrom(BindableObject target);
    }

    public sealed class DataTrigger : TriggerBase
    {
        readonly Dictionary<BindableObject, (BindingExpression Expression, List<object> Saved)> _attached = new Dictionary<BindableObject, (BindingExpression, List<object>)>();

        public DataTrigger()
        {
        }

        public DataTrigger(Type targetType)
        {
            TargetType = targetType;
        }

        public BindingBase Binding { get; set; }
        public object Value { get; set; }

        internal override void AttachTo(BindableObject target)
        {
            if (_attached.ContainsKey(target))
            {
                return;
            }
            BindingExpression expression = null;
            expression = new BindingExpression((Binding)Binding, target, null, value => Evaluate(target, value));
            _attached[target] = (expression, null);
            target.Observers.Add(expression);
            expression.Apply(target.BindingContext);
        }

        internal override void DetachFrom(BindableObject target)
        {
            if (_attached.TryGetValue(target, out var state))
            {
                state.Expression.Detach();
                target.Observers.Remove(state.Expression);
                Evaluate(target, null, false);
                _attached.Remove(target);
            }
        }

        void Evaluate(BindableObject target, object value, bool attached = true)
        {
            var expected = value != null && Value is string text ? TypeConversion.FromString(text, value.GetType()) : Value;
            bool active = attached && value != null && Equals(value, expected);
            var state = _attached[target];
            if (active && state.Saved == null)
            {
                _attached[target] = (state.Expression, Setters.Select(s => s.Apply(target, false)).ToList());
            }
            else if (!active && state.Saved != null)
            {
                for (int i = 0; i < Setters.Count; i++)
                {
                    target.RemoveDynamicResource(Setters[i].Property);
                    target.SetValue(Setters[i].Property, state.Saved[i]);
                }
                _attached[target] = (state.Expression, null);
            }
        }
    }

    public abstract class Behavior : BindableObject
    {
        internal void AttachTo(BindableObject bindable) => OnAttachedTo(bindable);
        internal void DetachFrom(BindableObject bindable) => OnDetachingFrom(bindable);

        protected virtual void OnAttachedTo(BindableObject bindable)
        {
        }

        protected virtual void OnDetachingFrom(BindableObject bindable)
        {
        }
    }

    public abstract class Behavior<T> : Behavior where T : BindableObject
    {
        protected override void OnAttachedTo(BindableObject bindable)
        {
            base.OnAttachedTo(bindable);
            OnAttachedTo((T)bindable);
        }

        protected virtual void OnAttachedTo(T bindable)
        {
        }

        protected override void OnDetachingFrom(BindableObject bindable)
        {
            OnDetachingFrom((T)bindable);
            base.OnDetachingFrom(bindable);
        }

        protected virtual void OnDetachingFrom(T bindable)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ContentPropertyAttribute : Attribute
    {
        public ContentPropertyAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }
}
