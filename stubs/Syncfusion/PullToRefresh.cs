// Stand-in for Syncfusion SfPullToRefresh (Syncfusion.SfPullToRefresh.XForms): holds its PullableContent as a
// logical child and raises Refreshing when a finger pulls (SendRefreshing). Nothing draws.
using System;
using Xamarin.Forms;

namespace Syncfusion.SfPullToRefresh.XForms
{
    public enum TransitionType
    {
        Push,
        SlideOnTop,
    }

    public class RefreshingEventArgs : EventArgs
    {
    }

    public class SfPullToRefresh : Layout
    {
        public static readonly BindableProperty IsRefreshingProperty = BindableProperty.Create(nameof(IsRefreshing), typeof(bool), typeof(SfPullToRefresh), false);

        View _pullableContent;

        public bool IsRefreshing { get => (bool)GetValue(IsRefreshingProperty); set => SetValue(IsRefreshingProperty, value); }
        public TransitionType TransitionMode { get; set; }
        public double RefreshContentWidth { get; set; } = 48;
        public double RefreshContentHeight { get; set; } = 48;
        public double ProgressStrokeWidth { get; set; } = 3;

        public View PullableContent
        {
            get => _pullableContent;
            set
            {
                RemoveLogicalChild(_pullableContent);
                _pullableContent = value;
                AddLogicalChild(value);
            }
        }

        public event EventHandler<RefreshingEventArgs> Refreshing;

        // Stand-in only: a finger's pull: IsRefreshing turns on, then Refreshing is raised.
        public void SendRefreshing()
        {
            IsRefreshing = true;
            Refreshing?.Invoke(this, new RefreshingEventArgs());
        }
    }
}
