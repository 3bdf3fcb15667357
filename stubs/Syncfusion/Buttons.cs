// Stand-in for Syncfusion SfButton and SfCheckBox (Syncfusion.XForms.Buttons): a button raises Clicked when a
// finger presses it (SendClicked); a check box raises StateChanged after every change of IsChecked, also one
// made from code (the app's revert-on-failure handlers rely on it). Nothing draws.
using System;
using Xamarin.Forms;

namespace Syncfusion.XForms.Buttons
{
    public class SfButton : View
    {
        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(SfButton), null);

        public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }

        public event EventHandler Clicked;

        // Stand-in only: a finger's press.
        public void SendClicked() => Clicked?.Invoke(this, EventArgs.Empty);
    }

    public class StateChangedEventArgs : EventArgs
    {
        public StateChangedEventArgs(bool? isChecked)
        {
            IsChecked = isChecked;
        }

        public bool? IsChecked { get; }
    }

    public class SfCheckBox : View
    {
        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(SfCheckBox), null);
        public static readonly BindableProperty IsCheckedProperty = BindableProperty.Create(nameof(IsChecked), typeof(bool?), typeof(SfCheckBox), false,
            propertyChanged: (b, o, n) => ((SfCheckBox)b).StateChanged?.Invoke(b, new StateChangedEventArgs((bool?)n)));

        public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
        public bool? IsChecked { get => (bool?)GetValue(IsCheckedProperty); set => SetValue(IsCheckedProperty, value); }

        public event EventHandler<StateChangedEventArgs> StateChanged;
    }
}
