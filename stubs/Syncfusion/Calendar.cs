// Stand-in for Syncfusion SfCalendar (Syncfusion.SfCalendar.XForms) in range selection: SelectedRange (a
// SelectionRange) raises SelectionChanged after every change, also one made from code. Nothing draws: the
// text screen picks a range by setting SelectedRange. SfCalendarStyles is the theme dictionary, left empty.
using System;
using Xamarin.Forms;

namespace Syncfusion.SfCalendar.XForms
{
    public enum SelectionMode
    {
        SingleSelection,
        MultiSelection,
        RangeSelection,
    }

    public class SelectionRange
    {
        public SelectionRange()
        {
        }

        public SelectionRange(DateTime startDate, DateTime endDate)
        {
            StartDate = startDate;
            EndDate = endDate;
        }

        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
    }

    public class SelectionChangedEventArgs : EventArgs
    {
    }

    public class SfCalendar : View
    {
        object _selectedRange;

        public SelectionMode SelectionMode { get; set; }

        public object SelectedRange
        {
            get => _selectedRange;
            set
            {
                if (ReferenceEquals(_selectedRange, value))
                {
                    return;
                }
                _selectedRange = value;
                SelectionChanged?.Invoke(this, new SelectionChangedEventArgs());
            }
        }

        public event EventHandler<SelectionChangedEventArgs> SelectionChanged;
    }

    public class SfCalendarStyles : ResourceDictionary
    {
    }
}
