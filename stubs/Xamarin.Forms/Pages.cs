// Stand-in for Xamarin.Forms: pages, the navigation and modal stacks with their appearing and
// disappearing, alerts, and the application (current, main page, resources, properties, theme).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms
{
    public interface INavigation
    {
        IReadOnlyList<Page> NavigationStack { get; }
        IReadOnlyList<Page> ModalStack { get; }
        Task PushAsync(Page page);
        Task PushAsync(Page page, bool animated);
        Task<Page> PopAsync();
        Task<Page> PopAsync(bool animated);
        Task PushModalAsync(Page page);
        Task PushModalAsync(Page page, bool animated);
        Task<Page> PopModalAsync();
        Task<Page> PopModalAsync(bool animated);
    }

    public class Page : VisualElement, IElementConfiguration<Page>
    {
        public static readonly BindableProperty TitleProperty = BindableProperty.Create(nameof(Title), typeof(string), typeof(Page), null);
        public static readonly BindableProperty PaddingProperty = BindableProperty.Create(nameof(Padding), typeof(Thickness), typeof(Page), default(Thickness));

        // The size the screen gives every page: a phone held upright.
        internal const double ScreenWidth = 400;
        internal const double ScreenHeight = 800;

        NavigationProxy _navigation;
        View _titleView;
        bool _allocated;

        public string Title { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
        public Thickness Padding { get => (Thickness)GetValue(PaddingProperty); set => SetValue(PaddingProperty, value); }
        public INavigation Navigation => _navigation ?? (_navigation = new NavigationProxy(this));
        public bool IsAppearing { get; private set; }

        public event EventHandler Appearing;
        public event EventHandler Disappearing;

        public Task DisplayAlert(string title, string message, string cancel) => Alerts.Show(this, title, message, null, cancel);

        public Task<bool> DisplayAlert(string title, string message, string accept, string cancel) => Alerts.Show(this, title, message, accept, cancel);

        protected virtual void OnAppearing()
        {
        }

        protected virtual void OnDisappearing()
        {
        }

        protected virtual bool OnBackButtonPressed() => false;

        public bool SendBackButtonPressed() => OnBackButtonPressed();

        public IPlatformElementConfiguration<T, Page> On<T>() where T : IConfigPlatform => new PlatformElementConfiguration<T, Page>(this);

        internal bool IsAttached
        {
            get
            {
                for (Element e = this; e != null; e = e.Parent)
                {
                    if (e is Application app)
                    {
                        return app == Application.Current;
                    }
                }
                return false;
            }
        }

        internal void SetTitleView(View oldView, View newView)
        {
            RemoveChild(oldView);
            _titleView = newView;
            AddChild(newView);
        }

        internal virtual void SendAppearing()
        {
            if (IsAppearing)
            {
                return;
            }
            IsAppearing = true;
            OnAppearing();
            Appearing?.Invoke(this, EventArgs.Empty);
            if (!_allocated)
            {
                _allocated = true;
                Allocate(ScreenWidth, ScreenHeight);
            }
        }

        internal virtual void SendDisappearing()
        {
            if (!IsAppearing)
            {
                return;
            }
            IsAppearing = false;
            OnDisappearing();
            Disappearing?.Invoke(this, EventArgs.Empty);
        }
    }

    [ContentProperty("Content")]
    public class ContentPage : Page
    {
        public static readonly BindableProperty ContentProperty = BindableProperty.Create(nameof(Content), typeof(View), typeof(ContentPage), null,
            propertyChanged: (b, o, n) =>
            {
                ((Element)b).RemoveChild((Element)o);
                ((Element)b).AddChild((Element)n);
            });

        public View Content { get => (View)GetValue(ContentProperty); set => SetValue(ContentProperty, value); }
    }

    public class NavigationPage : Page
    {
        public static readonly BindableProperty TitleViewProperty = BindableProperty.CreateAttached("TitleView", typeof(View), typeof(NavigationPage), null,
            propertyChanged: (b, o, n) => (b as Page)?.SetTitleView((View)o, (View)n));

        readonly List<Page> _stack = new List<Page>();

        public NavigationPage()
        {
        }

        public NavigationPage(Page root)
        {
            _stack.Add(root);
            AddChild(root);
        }


        public Page RootPage => _stack.FirstOrDefault();
        public Page CurrentPage => _stack.LastOrDefault();
        public IReadOnlyList<Page> Pages => _stack;

        public Task PushAsync(Page page)
        {
            var current = CurrentPage;
            _stack.Add(page);
            AddChild(page);
            if (IsAppearing)
            {
                current?.SendDisappearing();
                page.SendAppearing();
            }
            return Task.CompletedTask;
        }

        public Task<Page> PopAsync()
        {
            if (_stack.Count < 2)
            {
                return Task.FromResult<Page>(null);
            }
            var page = CurrentPage;
            _stack.Remove(page);
            if (IsAppearing)
            {
                page.SendDisappearing();
                CurrentPage.SendAppearing();
            }
            RemoveChild(page);
            return Task.FromResult(page);
        }

        internal override void SendAppearing()
        {
            base.SendAppearing();
            CurrentPage?.SendAppearing();
        }

        internal override void SendDisappearing()
        {
            CurrentPage?.SendDisappearing();
            base.SendDisappearing();
        }
    }

    internal sealed class NavigationProxy : INavigation
    {
        readonly Page _owner;

        public NavigationProxy(Page owner)
        {
            _owner = owner;
        }

        NavigationPage Host
        {
            get
            {
                for (Element e = _owner; e != null; e = e.Parent)
                {
                    if (e is NavigationPage navigationPage)
                    {
                        return navigationPage;
                    }
                }
                throw new InvalidOperationException("PushAsync is not supported globally on Android, please use a NavigationPage.");
            }
        }

        public IReadOnlyList<Page> NavigationStack => Host.Pages;
        public IReadOnlyList<Page> ModalStack => Application.Current.ModalStack;
        public Task PushAsync(Page page) => Host.PushAsync(page);
        public Task PushAsync(Page page, bool animated) => Host.PushAsync(page);
        public Task<Page> PopAsync() => Host.PopAsync();
        public Task<Page> PopAsync(bool animated) => Host.PopAsync();
        public Task PushModalAsync(Page page) => Application.Current.PushModal(page);
        public Task PushModalAsync(Page page, bool animated) => Application.Current.PushModal(page);
        public Task<Page> PopModalAsync() => Application.Current.PopModal();
        public Task<Page> PopModalAsync(bool animated) => Application.Current.PopModal();
    }

    public class Application : Element
    {
        static Application _current;
        readonly List<Page> _modalStack = new List<Page>();
        Page _mainPage;
        ResourceDictionary _resources;
        OSAppTheme _userAppTheme;
        bool _started;

        public Application()
        {
            Current = this;
        }

        public static Application Current
        {
            get => _current;
            set => _current = value;
        }

        public IDictionary<string, object> Properties { get; } = new Dictionary<string, object>();
        public IReadOnlyList<Page> ModalStack => _modalStack;
        public OSAppTheme RequestedTheme => _userAppTheme == OSAppTheme.Unspecified ? OSAppTheme.Light : _userAppTheme;
        public event EventHandler<AppThemeChangedEventArgs> RequestedThemeChanged;

        public OSAppTheme UserAppTheme
        {
            get => _userAppTheme;
            set
            {
                _userAppTheme = value;
                RequestedThemeChanged?.Invoke(this, new AppThemeChangedEventArgs(RequestedTheme));
            }
        }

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
                OnResourcesChanged(this, EventArgs.Empty);
            }
        }

        internal ResourceDictionary ResourcesOrNull => _resources;

        void OnResourcesChanged(object sender, EventArgs e) => ApplyDynamicResourcesDeep();

        // A new main page replaces the whole window, modal pages included, as on Android.
        public Page MainPage
        {
            get => _mainPage;
            set
            {
                if (_mainPage == value)
                {
                    return;
                }
                var visible = _started ? VisiblePage : null;
                var old = _mainPage;
                _mainPage = value;
                var modals = _modalStack.ToList();
                _modalStack.Clear();
                visible?.SendDisappearing();
                modals.ForEach(RemoveChild);
                RemoveChild(old);
                AddChild(value);
                if (_started)
                {
                    value?.SendAppearing();
                }
            }
        }

        // The page on top: the top modal page, else the main page (a navigation page's current page).
        public Page VisiblePage
        {
            get
            {
                var page = _modalStack.LastOrDefault() ?? _mainPage;
                while (page is NavigationPage navigationPage && navigationPage.CurrentPage != null)
                {
                    page = navigationPage.CurrentPage;
                }
                return page;
            }
        }

        internal Task PushModal(Page page)
        {
            var below = VisiblePage;
            _modalStack.Add(page);
            AddChild(page);
            if (_started)
            {
                below?.SendDisappearing();
                page.SendAppearing();
            }
            return Task.CompletedTask;
        }

        internal Task<Page> PopModal()
        {
            var page = _modalStack.LastOrDefault();
            if (page == null)
            {
                return Task.FromResult<Page>(null);
            }
            _modalStack.Remove(page);
            if (_started)
            {
                page.SendDisappearing();
                (_modalStack.LastOrDefault() ?? _mainPage)?.SendAppearing();
            }
            RemoveChild(page);
            return Task.FromResult(page);
        }

        // Called by the platform once the window shows the application.
        public void SendStart()
        {
            _started = true;
            OnStart();
            (_modalStack.LastOrDefault() ?? _mainPage)?.SendAppearing();
        }

        protected virtual void OnStart()
        {
        }

        protected virtual void OnSleep()
        {
        }

        protected virtual void OnResume()
        {
        }
    }

    public class AppThemeChangedEventArgs : EventArgs
    {
        public AppThemeChangedEventArgs(OSAppTheme appTheme)
        {
            RequestedTheme = appTheme;
        }

        public OSAppTheme RequestedTheme { get; }
    }
}

namespace Xamarin.Forms.Internals
{
    public sealed class AlertRequest
    {
        internal readonly TaskCompletionSource<bool> Completion = new TaskCompletionSource<bool>();

        internal AlertRequest(Page page, string title, string message, string accept, string cancel)
        {
            Page = page;
            Title = title;
            Message = message;
            Accept = accept;
            Cancel = cancel;
        }

        public Page Page { get; }
        public string Title { get; }
        public string Message { get; }
        public string Accept { get; }
        public string Cancel { get; }

        public void Answer(bool accepted)
        {
            Alerts.Remove(this);
            Completion.TrySetResult(accepted);
        }
    }

    // The alerts pages show; an alert from a page that is not on the window is dropped, as on Android.
    public static class Alerts
    {
        static readonly List<AlertRequest> _pending = new List<AlertRequest>();
        static int _dropped;

        public static IReadOnlyList<AlertRequest> Pending
        {
            get
            {
                lock (_pending)
                {
                    return _pending.ToList();
                }
            }
        }

        // Alerts that leave a task waiting for a user who may never answer.
        public static int Waiting
        {
            get
            {
                lock (_pending)
                {
                    return _pending.Count + _dropped;
                }
            }
        }

        internal static Task<bool> Show(Page page, string title, string message, string accept, string cancel)
        {
            var request = new AlertRequest(page, title, message, accept, cancel);
            lock (_pending)
            {
                if (page.IsAttached)
                {
                    _pending.Add(request);
                }
                else
                {
                    _dropped++;
                }
            }
            return request.Completion.Task;
        }

        internal static void Remove(AlertRequest request)
        {
            lock (_pending)
            {
                _pending.Remove(request);
            }
        }

        public static void Reset()
        {
            lock (_pending)
            {
                _pending.Clear();
                _dropped = 0;
            }
        }
    }
}
