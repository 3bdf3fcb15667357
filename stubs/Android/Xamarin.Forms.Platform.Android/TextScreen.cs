// Stand-in for the phone's screen and finger: after each command, once the app is idle, it prints the top
// page (the top modal first): its title, then each visible element that shows text or a value, in tree
// order, named by its x:Name where it has one; list items numbered; an open alert with its buttons; the
// notifications posted since. Commands (NAME is an x:Name or the shown text; LIST#N is item N of a list):
// tap NAME | tap LIST#N [NAME] | swipe LIST#N | type NAME TEXT | pick NAME ITEM | toggle NAME | refresh NAME |
// drag PIN LAT,LON | answer BUTTON | back | push TEXT | show | quit. refresh pulls the nearest pull-to-refresh that
// holds NAME; drag moves a draggable map pin, named by its label, to a new place.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Android.App;
using Firebase.Messaging;
using Syncfusion.ListView.XForms;
using Syncfusion.SfBusyIndicator.XForms;
using Syncfusion.SfCalendar.XForms;
using Syncfusion.SfChart.XForms;
using Syncfusion.SfDataGrid.XForms;
using Syncfusion.SfNavigationDrawer.XForms;
using Syncfusion.SfPicker.XForms;
using Syncfusion.SfPullToRefresh.XForms;
using Syncfusion.XForms.Buttons;
using Syncfusion.XForms.ComboBox;
using Syncfusion.XForms.PopupLayout;
using Syncfusion.XForms.ProgressBar;
using Syncfusion.XForms.TabView;
using Syncfusion.XForms.TextInputLayout;
using Xamarin.Forms.GoogleMaps;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms.Platform.Android
{
    public sealed class TextScreen
    {
        // Something shown that a command can name: an element, a list row, a popup button.
        sealed class Target
        {
            public string Name;
            public string Text;
            public Element Element;
            public SfListView List;
            public object Item;
            public View Row;
            public Action Tap;
        }

        static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);
        readonly Application _application;
        readonly MainLoop _loop;
        readonly List<Target> _targets = new List<Target>();
        int _notificationsShown;

        public TextScreen(Application application)
        {
            _application = application;
            _loop = MainLoop.Current ?? MainLoop.Install();
            _notificationsShown = NotificationManager.Posted.Count;
            Alerts.Reset();
            application.SendStart();
        }

        public void Run(TextReader input, TextWriter output)
        {
            bool echo = Console.IsInputRedirected;
            output.Write(Show());
            output.Flush();
            string line;
            while ((line = input.ReadLine()) != null)
            {
                if (line.Trim().Length == 0)
                {
                    continue;
                }
                if (line.Trim() == "quit")
                {
                    break;
                }
                if (echo)
                {
                    output.WriteLine("> " + line.Trim());
                }
                output.Write(Do(line));
                output.Flush();
            }
        }

        public string Show()
        {
            _loop.RunUntilIdle(Timeout);
            return Render();
        }

        // Runs one command as a finger would, waits until the app is idle, and returns the screen.
        public string Do(string command)
        {
            if (_targets.Count == 0)
            {
                Show();
            }
            var error = Execute(command.TrimStart());
            _loop.RunUntilIdle(Timeout);
            return (error == null ? "" : error + "\n") + Render();
        }

        string Execute(string command)
        {
            var space = command.IndexOf(' ');
            var verb = space < 0 ? command : command.Substring(0, space);
            var text = space < 0 ? "" : command.Substring(space + 1);
            var rest = text.Trim();
            var alert = Alerts.Pending.LastOrDefault();
            if (alert != null && verb != "answer" && verb != "show" && verb != "back" && verb != "push")
            {
                return $"An alert is open: answer {alert.Accept ?? alert.Cancel}";
            }
            switch (verb)
            {
                case "show":
                    return null;
                case "answer":
                    if (alert == null || (rest != alert.Accept && rest != alert.Cancel))
                    {
                        return $"No alert button {rest} is shown";
                    }
                    alert.Answer(alert.Accept != null && rest == alert.Accept);
                    return null;
                case "back":
                    return Back(alert);
                case "push":
                    return Push(rest);
                case "tap":
                    return Tap(rest);
                case "swipe":
                    var row = FindRow(rest);
                    if (row == null)
                    {
                        return $"No list item {rest} is shown";
                    }
                    row.List.SendSwipe(row.Item);
                    return null;
                case "type":
                    return Type(text);
                case "pick":
                    return Pick(rest);
                case "toggle":
                    return Toggle(rest);
                case "refresh":
                    var held = Find(rest)?.Element;
                    while (held != null && !(held is SfPullToRefresh))
                    {
                        held = held.Parent;
                    }
                    if (!(held is SfPullToRefresh pull))
                    {
                        return $"Nothing to refresh named {rest} is shown";
                    }
                    pull.SendRefreshing();
                    return null;
                case "drag":
                    return Drag(rest);
                default:
                    return $"Unknown command {verb}: tap, swipe, type, pick, toggle, refresh, drag, answer, back, push, show, quit";
            }
        }

        // "LABEL LAT,LON": a finger drags the pin to the position (invariant culture).
        string Drag(string rest)
        {
            var space = rest.LastIndexOf(' ');
            if (!(Find(space < 0 ? rest : rest.Substring(0, space), t => t.Item is Pin)?.Item is Pin pin))
            {
                return $"No map pin {rest} is shown";
            }
            if (!pin.IsDraggable)
            {
                return $"The pin {pin.Label} can't be dragged";
            }
            var parts = rest.Substring(space + 1).Split(',');
            if (parts.Length != 2 || !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double lat)
                || !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double lon))
            {
                return $"{rest.Substring(space + 1)} is not a position LAT,LON";
            }
            pin.Position = new Position(lat, lon);
            return null;
        }

        string Back(AlertRequest alert)
        {
            if (alert != null)
            {
                alert.Answer(false);
                return null;
            }
            var modal = _application.ModalStack.LastOrDefault();
            var page = _application.VisiblePage;
            if (page == null || page.SendBackButtonPressed())
            {
                return null;
            }
            if (modal != null)
            {
                page.Navigation.PopModalAsync();
            }
            else if (page.Parent is NavigationPage navigationPage && navigationPage.Pages.Count > 1)
            {
                navigationPage.PopAsync();
            }
            else
            {
                // A device would leave the app here when nothing handles back; this screen stays
                // and reports it instead.
                return "Nothing to go back to";
            }
            return null;
        }

        // Delivers a push message to the app's Firebase messaging service, on a background thread as Firebase does.
        string Push(string text)
        {
            var serviceType = AppDomain.CurrentDomain.GetAssemblies().SelectMany(a => a.GetTypes())
                .FirstOrDefault(t => typeof(FirebaseMessagingService).IsAssignableFrom(t) && t.GetCustomAttribute<ServiceAttribute>() != null);
            if (serviceType == null)
            {
                return "The app has no messaging service";
            }
            var service = (FirebaseMessagingService)Activator.CreateInstance(serviceType);
            var message = new RemoteMessage("GarveDor", new Dictionary<string, string> { { "message", text } }, null, text);
            Task.Run(() => service.OnMessageReceived(message)).Wait();
            return null;
        }

        string Tap(string name)
        {
            var row = FindRow(name);
            if (row != null)
            {
                TapRow(row, Regex.Match(name, @"^\S+#\d+\s+(.+)$").Groups[1].Value);
                return null;
            }
            var target = Find(name, t => t.Tap != null);
            if (target == null)
            {
                return Find(name)?.Element is VisualElement v && !v.IsEnabled ? $"{name} is disabled" : $"Nothing to tap named {name} is shown";
            }
            target.Tap();
            return null;
        }

        // A finger on a list item: the list's ItemTapped with where the finger was, and the taps of the view under it.
        void TapRow(Target row, string inner)
        {
            Element under = Flatten(row.Row).FirstOrDefault(e => TapAction(e) != null) ?? row.Row;
            double left = 0, right = 1;
            if (inner.Length > 0)
            {
                var hit = Flatten(row.Row).FirstOrDefault(e => Matches(e, inner));
                if (hit != null)
                {
                    under = hit;
                    (left, right) = Extent(row.Row, hit);
                }
            }
            double width = row.List.Width > 0 ? row.List.Width : 400;
            row.List.SendItemTapped(row.Item, new Point((left + right) / 2 * width, 10));
            for (var e = under; e != null; e = e == row.Row ? null : e.Parent)
            {
                var action = TapAction(e);
                if (action != null)
                {
                    action();
                    break;
                }
            }
        }

        string Type(string rest)
        {
            var target = FindPrefix(rest, t => t.Element is Entry, out var text);
            if (!(target?.Element is Entry entry))
            {
                return $"No entry named {rest.Trim()} is shown";
            }
            entry.Focus();
            // The whole text lands in one assignment, so TextChanged fires once, where typing on a
            // device changes the text key by key.
            entry.Text = text.Length > entry.MaxLength ? text.Substring(0, entry.MaxLength) : text;
            // Completed is raised after every type command, where a device raises it only when the
            // keyboard's done key is pressed.
            entry.SendCompleted();
            return null;
        }

        string Pick(string rest)
        {
            var target = FindPrefix(rest, t => t.Element is SfComboBox || t.Element is SfPicker || t.Element is SfCalendar, out var choice);
            switch (target?.Element)
            {
                case SfComboBox comboBox:
                    var item = Items(comboBox.DataSource).FirstOrDefault(i => Same(Display(i, comboBox.DisplayMemberPath), choice));
                    if (item == null)
                    {
                        return $"{target.Name ?? rest} has no choice {choice}";
                    }
                    comboBox.SelectedItem = item;
                    return null;
                case SfPicker picker:
                    var pickerItem = Items(picker.ItemsSource).FirstOrDefault(i => Same(i?.ToString(), choice));
                    if (pickerItem == null)
                    {
                        return $"{target.Name ?? rest} has no choice {choice}";
                    }
                    picker.SendOkButtonClicked(pickerItem);
                    return null;
                case SfCalendar calendar:
                    var dates = choice.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (dates.Length != 2 || !DateTime.TryParseExact(dates[0], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var start)
                        || !DateTime.TryParseExact(dates[1], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var end))
                    {
                        return "Pick a range as yyyy-MM-dd yyyy-MM-dd";
                    }
                    calendar.SelectedRange = new SelectionRange(start, end);
                    return null;
                default:
                    return $"Nothing to pick from named {rest} is shown";
            }
        }

        string Toggle(string name)
        {
            switch (Find(name, t => t.Element is Switch || t.Element is SfCheckBox)?.Element)
            {
                case Switch toggle:
                    toggle.IsToggled = !toggle.IsToggled;
                    return null;
                case SfCheckBox checkBox:
                    checkBox.IsChecked = !(checkBox.IsChecked ?? false);
                    return null;
                default:
                    return $"No switch or check box named {name} is shown";
            }
        }

        // ---- finding what a command names ----

        Target Find(string name, Func<Target, bool> where = null)
        {
            var candidates = _targets.Where(t => t.List == null && (where == null || where(t))).ToList();
            return candidates.FirstOrDefault(t => t.Name == name)
                ?? candidates.FirstOrDefault(t => t.Text == name)
                ?? candidates.FirstOrDefault(t => Same(t.Name, name) || Same(t.Text, name) || Same(ImageName(t.Text), name));
        }

        // "NAME TEXT": the longest shown name that starts the command, and the text after it (as typed).
        Target FindPrefix(string rest, Func<Target, bool> where, out string text)
        {
            var words = rest.Split(' ');
            for (int n = words.Length; n >= 1; n--)
            {
                var name = string.Join(" ", words.Take(n));
                var target = Find(name, where);
                if (target != null)
                {
                    text = rest.Length > name.Length ? rest.Substring(name.Length + 1) : "";
                    return target;
                }
            }
            text = "";
            return null;
        }

        Target FindRow(string name)
        {
            var match = Regex.Match(name, @"^(\S+)#(\d+)");
            if (!match.Success)
            {
                return null;
            }
            return _targets.Where(t => t.List != null && (t.List.StyleId == match.Groups[1].Value)).Skip(int.Parse(match.Groups[2].Value) - 1).FirstOrDefault();
        }

        static bool Same(string a, string b) => a != null && b != null && string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);

        static string ImageName(string text) => text != null && text.EndsWith(".png") ? text.Substring(0, text.Length - 4) : text;

        bool Matches(Element e, string name)
        {
            var text = Text(e);
            return e.StyleId == name || Same(text, name) || Same(ImageName(text), name);
        }

        static IEnumerable<Element> Flatten(Element root)
        {
            yield return root;
            foreach (var child in root.LogicalChildren.ToList())
            {
                if (!(child is VisualElement v) || v.IsVisible)
                {
                    foreach (var e in Flatten(child))
                    {
                        yield return e;
                    }
                }
            }
        }

        // Where an element lies across its row, as fractions of the width: grids split by their column weights,
        // horizontal stacks share it equally.
        static (double, double) Extent(View row, Element element)
        {
            var path = new List<Element>();
            for (var e = element; e != null && e != row; e = e.Parent)
            {
                path.Insert(0, e);
            }
            double left = 0, right = 1;
            Element parent = row;
            foreach (var child in path)
            {
                double width = right - left;
                if (parent is Grid grid && grid.ColumnDefinitions.Count > 0)
                {
                    var weights = grid.ColumnDefinitions.Select(c => c.Width.IsStar ? c.Width.Value : 1).ToList();
                    int column = Math.Min(Grid.GetColumn(child), weights.Count - 1);
                    int span = Math.Max(1, Grid.GetColumnSpan(child));
                    double total = weights.Sum();
                    double start = weights.Take(column).Sum() / total;
                    double end = weights.Take(column + span).Sum() / total;
                    (left, right) = (left + start * width, left + end * width);
                }
                else if (parent is StackLayout stack && stack.Orientation == StackOrientation.Horizontal)
                {
                    var children = stack.Children.Where(c => c.IsVisible).ToList();
                    int index = children.IndexOf(child as View);
                    (left, right) = (left + width * index / children.Count, left + width * (index + 1) / children.Count);
                }
                parent = child;
            }
            return (left, right);
        }

        // ---- what a finger on an element does ----

        static Action TapAction(Element e)
        {
            if (e is VisualElement v && !v.IsEnabled)
            {
                return null;
            }
            switch (e)
            {
                case Button button:
                    return button.SendClicked;
                case ImageButton imageButton:
                    return imageButton.SendClicked;
                case SfButton sfButton:
                    return sfButton.SendClicked;
                case SfCheckBox checkBox:
                    return () => checkBox.IsChecked = !(checkBox.IsChecked ?? false);
                case Entry entry:
                    return () => entry.Focus();
            }
            if (e is View view && view.GestureRecognizers.OfType<TapGestureRecognizer>().Any())
            {
                return () =>
                {
                    foreach (var tap in view.GestureRecognizers.OfType<TapGestureRecognizer>().ToList())
                    {
                        tap.SendTapped(view);
                    }
                };
            }
            return null;
        }

        // ---- rendering ----

        string Render()
        {
            _targets.Clear();
            var lines = new List<string>();
            var page = _application.VisiblePage;
            if (page != null)
            {
                lines.Add("== " + page.GetType().Name + (string.IsNullOrEmpty(page.Title) ? "" : ": " + page.Title) + " ==");
                Walk(page, lines, "");
            }
            foreach (var alert in Alerts.Pending)
            {
                lines.Add($"[alert] {alert.Title}: {alert.Message}" + (alert.Accept == null ? "" : $"  [{alert.Accept}]") + $"  [{alert.Cancel}]");
            }
            var posted = NotificationManager.Posted;
            foreach (var notification in posted.Skip(_notificationsShown))
            {
                lines.Add($"[notification] {notification.Title}: {notification.Text}");
            }
            _notificationsShown = posted.Count;
            return string.Join("\n", lines) + "\n";
        }

        void Add(List<string> lines, string indent, string text, Element element, Action tap = null, string shownText = null)
        {
            lines.Add(indent + text);
            _targets.Add(new Target { Name = element.StyleId, Text = shownText ?? Text(element), Element = element, Tap = tap ?? TapAction(element) });
        }

        static string Named(Element e, string text) => e.StyleId == null ? text : e.StyleId + ": " + text;

        // The text an element shows, if any.
        static string Text(Element e)
        {
            switch (e)
            {
                case Label label:
                    return (label.FormattedText?.ToString() ?? label.Text)?.Replace("\n", " | ");
                case Button button:
                    return string.IsNullOrEmpty(button.Text) ? button.Image?.File : button.Text;
                case ImageButton imageButton:
                    return imageButton.Source?.ToString();
                case Image image:
                    return image.Source?.ToString();
                case SfButton sfButton:
                    return sfButton.Text;
                case SfCheckBox checkBox:
                    return checkBox.Text;
                case Entry entry:
                    return entry.Text;
                default:
                    return null;
            }
        }

        void Walk(Element e, List<string> lines, string indent)
        {
            if (e is VisualElement visual && !visual.IsVisible)
            {
                return;
            }
            string text = Text(e);
            switch (e)
            {
                case Label label:
                    if (!string.IsNullOrEmpty(text))
                    {
                        Add(lines, indent, Named(e, text), e);
                    }
                    return;
                case Entry entry:
                    var shown = entry.IsPassword ? new string('*', entry.Text?.Length ?? 0) : entry.Text;
                    Add(lines, indent, $"{e.StyleId ?? entry.Placeholder}: [{shown}]" + (string.IsNullOrEmpty(entry.Text) && entry.Placeholder != null ? $" ({entry.Placeholder})" : ""), e,
                        shownText: entry.Placeholder);
                    return;
                case Button _:
                case ImageButton _:
                case SfButton _:
                    if (text != null || e.StyleId != null)
                    {
                        Add(lines, indent, (e.StyleId == null || e.StyleId == text ? "" : e.StyleId + " ") + $"[{text}]" + (((VisualElement)e).IsEnabled ? "" : " (disabled)"), e);
                    }
                    return;
                case Image _:
                    if (text != null)
                    {
                        Add(lines, indent, Named(e, $"({text})"), e);
                    }
                    return;
                case Switch toggle:
                    Add(lines, indent, $"{e.StyleId}: {(toggle.IsToggled ? "on" : "off")}", e);
                    return;
                case ActivityIndicator activity:
                    if (activity.IsRunning)
                    {
                        lines.Add(indent + "(busy)");
                    }
                    return;
                case SfBusyIndicator busy:
                    if (busy.IsBusy)
                    {
                        lines.Add(indent + "(busy)");
                    }
                    return;
                case SfCheckBox checkBox:
                    Add(lines, indent, Named(e, $"[{(checkBox.IsChecked == true ? "x" : " ")}] {checkBox.Text}") + (checkBox.IsEnabled ? "" : " (disabled)"), e);
                    return;
                case SfComboBox comboBox:
                    var choices = Items(comboBox.DataSource).Select(i => Display(i, comboBox.DisplayMemberPath)).ToList();
                    var fieldName = e.StyleId ?? LabelBefore(e);
                    Add(lines, indent, $"{fieldName}: {Display(comboBox.SelectedItem, comboBox.DisplayMemberPath) ?? "(none)"}"
                        + (choices.Count > 0 ? "  (choices: " + string.Join(" | ", choices) + ")" : ""), e, shownText: fieldName);
                    return;
                case SfPicker picker:
                    if (picker.IsOpen)
                    {
                        Add(lines, indent, $"{e.StyleId} (pick one): {picker.HeaderText}", e);
                        foreach (var item in Items(picker.ItemsSource))
                        {
                            lines.Add(indent + "  - " + item);
                        }
                    }
                    return;
                case SfCalendar calendar:
                    var range = calendar.SelectedRange as SelectionRange;
                    Add(lines, indent, $"{e.StyleId}: " + (range == null ? "(no range)" : $"{range.StartDate:yyyy-MM-dd} .. {range.EndDate:yyyy-MM-dd}"), e);
                    return;
                case SfCircularProgressBar progress:
                    lines.Add(indent + Named(e, $"{progress.Progress:0}%"));
                    return;
                case SfListView list:
                    WalkList(list, lines, indent);
                    return;
                case SfDataGrid grid:
                    lines.Add(indent + Named(e, ""));
                    foreach (var item in Items(grid.ItemsSource))
                    {
                        lines.Add(indent + "  " + string.Join(": ", item.GetType().GetProperties().Select(p => p.GetValue(item))));
                    }
                    return;
                case SfChart chart:
                    WalkChart(chart, lines, indent);
                    return;
                case Map map:
                    lines.Add(indent + Named(e, "map"));
                    foreach (var pin in map.Pins)
                    {
                        lines.Add(indent + $"  pin {pin.Label}: {pin.Position.Latitude.ToString("F6", CultureInfo.InvariantCulture)}, {pin.Position.Longitude.ToString("F6", CultureInfo.InvariantCulture)}");
                        _targets.Add(new Target { Text = pin.Label, Element = map, Item = pin });
                    }
                    return;
                case SfNavigationDrawer drawer:
                    WalkChild(drawer.ContentView, lines, indent);
                    if (drawer.IsOpen)
                    {
                        lines.Add(indent + "[menu]");
                        WalkChild(drawer.DrawerContentView, lines, indent + "  ");
                    }
                    return;
                case SfTabView tabView:
                    var tabs = tabView.Items.ToList();
                    var selected = Math.Max(0, Math.Min(tabView.SelectedIndex, tabs.Count - 1));
                    lines.Add(indent + "Tabs: " + string.Join(" ", tabs.Select((t, i) => i == selected ? $"[*{t.Title}*]" : $"[{t.Title}]")));
                    for (int i = 0; i < tabs.Count; i++)
                    {
                        int index = i;
                        _targets.Add(new Target { Text = tabs[i].Title, Element = tabs[i], Tap = () => tabView.SelectedIndex = index });
                    }
                    if (tabs.Count > 0)
                    {
                        WalkChild(tabs[selected].Content, lines, indent);
                    }
                    return;
                case SfPopupLayout popup:
                    WalkChild(popup.Content, lines, indent);
                    if (popup.IsOpen)
                    {
                        var view = popup.PopupView;
                        lines.Add(indent + "[popup]" + (view?.ShowHeader != false && view?.HeaderTitle != null ? " " + view.HeaderTitle : ""));
                        WalkChild(popup.PopupContent, lines, indent + "  ");
                        if (view != null && view.ShowFooter && view.AppearanceMode == AppearanceMode.TwoButton)
                        {
                            lines.Add(indent + $"  [{view.AcceptButtonText}] [{view.DeclineButtonText}]");
                            _targets.Add(new Target { Text = view.AcceptButtonText, Element = popup, Tap = popup.SendAccept });
                            _targets.Add(new Target { Text = view.DeclineButtonText, Element = popup, Tap = popup.SendDecline });
                        }
                    }
                    return;
                case SfPullToRefresh pull:
                    _targets.Add(new Target { Name = e.StyleId, Element = e });
                    WalkChild(pull.PullableContent, lines, indent);
                    return;
                case SfTextInputLayout input:
                    if (input.InputView is Entry inputEntry && inputEntry.StyleId == null && inputEntry.Placeholder == null)
                    {
                        inputEntry.Placeholder = input.Hint;
                    }
                    WalkChild(input.InputView, lines, indent);
                    return;
            }
            var action = TapAction(e);
            if (action != null)
            {
                _targets.Add(new Target { Name = e.StyleId, Text = string.Join(" ", Flatten(e).Select(Text).Where(t => t != null)), Element = e, Tap = action });
            }
            foreach (var child in e.LogicalChildren.ToList())
            {
                Walk(child, lines, indent);
            }
        }

        // An unnamed field goes by the label just before it, as a form shows it.
        static string LabelBefore(Element e)
        {
            var siblings = (e.Parent as Layout<View>)?.Children;
            int index = siblings?.IndexOf(e as View) ?? -1;
            return index > 0 && siblings[index - 1] is Label label ? label.Text : null;
        }

        void WalkChild(Element child, List<string> lines, string indent)
        {
            if (child != null)
            {
                Walk(child, lines, indent);
            }
        }

        void WalkList(SfListView list, List<string> lines, string indent)
        {
            lines.Add(indent + (list.StyleId ?? "list") + ":");
            _targets.Add(new Target { Name = list.StyleId, Element = list });
            int number = 0;
            foreach (var row in list.Rows.ToList())
            {
                var texts = string.Join(" | ", Flatten(row.View).Select(e => e is Image ? $"({Text(e)})" : Text(e)).Where(t => !string.IsNullOrEmpty(t) && t != "()"));
                if (row.IsGroupHeader)
                {
                    lines.Add(indent + $"  -- {texts} --");
                    continue;
                }
                number++;
                lines.Add(indent + $"  #{number} {texts}");
                _targets.Add(new Target { Name = list.StyleId, List = list, Item = row.ItemData, Row = row.View, Element = row.View });
                if (list.SwipedItem == row.ItemData && list.SwipeView != null)
                {
                    var swipeLines = new List<string>();
                    Walk(list.SwipeView, swipeLines, "");
                    lines.Add(indent + "     swipe: " + string.Join(" ", swipeLines.Select(l => l.Trim())));
                }
            }
        }

        void WalkChart(SfChart chart, List<string> lines, string indent)
        {
            lines.Add(indent + Named(chart, "chart" + (string.IsNullOrEmpty(chart.Title?.Text) ? "" : " " + chart.Title.Text)));
            foreach (var series in chart.Series)
            {
                var points = Items(series.ItemsSource).ToList();
                string Point(object p) => $"{Property(p, series.XBindingPath):g} {Property(p, series.YBindingPath)}";
                lines.Add(indent + $"  {series.GetType().Name} {series.Label}: {points.Count} points"
                    + (points.Count > 0 ? $", {Point(points.First())} .. {Point(points.Last())}" : "")
                    + (series.YAxis?.Title?.Text != null ? $" (axis {series.YAxis.Title.Text})" : ""));
            }
            var axes = new List<ChartAxis> { chart.PrimaryAxis, chart.SecondaryAxis }
                .Concat(chart.Series.Select(s => (ChartAxis)s.YAxis)).Where(a => a != null).Distinct();
            foreach (var axis in axes)
            {
                lines.Add(indent + $"  axis {axis.Title?.Text}: " + string.Join(", ", chart.CreateAxisLabels(axis)));
            }
        }

        static IEnumerable<object> Items(object source) => (source as IEnumerable)?.Cast<object>() ?? Enumerable.Empty<object>();

        static object Property(object item, string path) => string.IsNullOrEmpty(path) ? item : item?.GetType().GetProperty(path)?.GetValue(item);

        static string Display(object item, string path) => Property(item, path)?.ToString();
    }
}
