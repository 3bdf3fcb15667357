// Stand-in for Syncfusion SfPopupLayout and PopupView (Syncfusion.XForms.PopupLayout): the layout's Content is the
// page under the popup; opening it (IsOpen, Show, ShowAtTouchPoint) builds the popup body from
// PopupView.ContentTemplate as a logical child (so it gets the layout's BindingContext), closing it (IsOpen,
// Dismiss) drops it. The footer buttons are pressed by SendAccept / SendDecline. Nothing draws.
using System.Windows.Input;
using Xamarin.Forms;

namespace Syncfusion.XForms.PopupLayout
{
    public enum AppearanceMode
    {
        OneButton,
        TwoButton,
    }

    public enum AnimationMode
    {
        Zoom,
        SlideOnTop,
    }

    public enum AutoSizeMode
    {
        None,
        Both,
    }

    public class SfPopupLayout : ContentView
    {
        public static readonly BindableProperty IsOpenProperty = BindableProperty.Create(nameof(IsOpen), typeof(bool), typeof(SfPopupLayout), false,
            propertyChanged: (b, o, n) => ((SfPopupLayout)b).OnIsOpenChanged((bool)n));

        PopupView _popupView;

        public SfPopupLayout()
        {
            PopupView = new PopupView();
        }

        public bool IsOpen { get => (bool)GetValue(IsOpenProperty); set => SetValue(IsOpenProperty, value); }
        public bool StaysOpen { get; set; }

        public PopupView PopupView
        {
            get => _popupView;
            set
            {
                RemoveLogicalChild(_popupView);
                _popupView = value;
                AddLogicalChild(value);
            }
        }

        // Stand-in only: the shown popup body (null when closed or when the template is empty).
        public View PopupContent { get; private set; }

        public void Show() => IsOpen = true;

        public void ShowAtTouchPoint() => IsOpen = true;

        public void Dismiss() => IsOpen = false;

        // Stand-in only: a finger on the footer's accept / decline button. A set command runs (when it can) and decides
        // itself whether the popup closes; with no command the popup closes.
        public void SendAccept() => Press(PopupView?.AcceptCommand);

        public void SendDecline() => Press(PopupView?.DeclineCommand);

        void Press(ICommand command)
        {
            if (command == null)
            {
                IsOpen = false;
            }
            else if (command.CanExecute(null))
            {
                command.Execute(null);
            }
        }

        void OnIsOpenChanged(bool open)
        {
            RemoveLogicalChild(PopupContent);
            PopupContent = open ? Templates.Build(PopupView?.ContentTemplate) : null;
            AddLogicalChild(PopupContent);
        }
    }

    public class PopupView : View
    {
        public DataTemplate ContentTemplate { get; set; }
        public string HeaderTitle { get; set; }
        public AppearanceMode AppearanceMode { get; set; }
        public string AcceptButtonText { get; set; } = "ACCEPT";
        public string DeclineButtonText { get; set; } = "DECLINE";
        public ICommand AcceptCommand { get; set; }
        public ICommand DeclineCommand { get; set; }
        public bool ShowHeader { get; set; } = true;
        public bool ShowFooter { get; set; } = true;
        public bool ShowCloseButton { get; set; } = true;
        public AnimationMode AnimationMode { get; set; }
        public AutoSizeMode AutoSizeMode { get; set; }
    }
}
