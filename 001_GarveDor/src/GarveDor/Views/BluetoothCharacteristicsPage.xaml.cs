/*
 * Lists the characteristics of one BLE service and lets the user write raw bytes to a writable one
 * through a popup dialog. Tapping a writable item stores it and opens the dialog, whose template
 * shows a text entry and a hex entry built once in the constructor. Typing in the text entry
 * mirrors its UTF-8 bytes into the hex entry. The accept command parses that hex string and writes
 * it to the stored characteristic. Appearing loads the characteristics through the view model and
 * leaves the page if that fails; disappearing unsubscribes.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows.Input;
using GarveDor.Models;
using GarveDor.ViewModels;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Forms.PlatformConfiguration;
using ItemTappedEventArgs = Syncfusion.ListView.XForms.ItemTappedEventArgs;

namespace GarveDor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class BluetoothCharacteristicsPage : ContentPage
    {
        private BluetoothCharacteristicViewModel _viewModel;
        /// <summary>
        /// Set by each tap, writable or not, and read later by WriteCommand when the dialog is
        /// accepted.
        /// </summary>
        private BluetoothCharacteristic _currentCharacteristic;
        private Entry _txInput;
        private Entry _hexInput;

        public BluetoothCharacteristicsPage(Plugin.BLE.Abstractions.Contracts.IService service)
        {
            InitializeComponent();
            BindingContext = _viewModel = new BluetoothCharacteristicViewModel(service);

            _txInput = new Entry { Placeholder = "Text" };
            _txInput.TextChanged += _txInput_TextChanged;
            _txInput.Focused += _txInput_Focused;
            _hexInput = new Entry { Placeholder = "Hex" };
            _hexInput.TextChanged += _hexInput_TextChanged;
            _hexInput.Focused += _hexInput_Focused;

            // The template hands back the same two Entry instances every time, so their text and
            // handlers carry over between openings.
            WriteDialog.PopupView.ContentTemplate = new DataTemplate(InputViews);
            WriteDialog.PopupView.AcceptCommand = new WriteCommand(this);
            WriteDialog.PopupView.DeclineCommand = new CancelWriteCommand(this);
        }

        private class WriteCommand : ICommand
        {
            private BluetoothCharacteristicsPage _thisPage;

            public WriteCommand(BluetoothCharacteristicsPage page)
            {
                _thisPage = page;
            }

            public event EventHandler CanExecuteChanged;

            public bool CanExecute(object parameter)
            {
                return true;
            }

            public async void Execute(object parameter)
            {
                var inputString = _thisPage._hexInput.Text;
                // An empty hex entry returns without closing the dialog or showing an alert.
                if (inputString.Length == 0)
                    return;
                if (inputString.Length % 2 != 0)
                {
                    _thisPage.DisplayAlert("Input Error", "Please specific a valid hexadecimal byte array", "OK");
                    return;
                }

                _thisPage.WriteDialog.IsOpen = false;
                // Takes each even index as the start of a two-digit pair, so "0a1F" reads "0a" and
                // "1F" and gives bytes 0x0A and 0x1F.
                var dataToWrite = Enumerable.Range(0, inputString.Length).Where(x => x % 2 == 0)
                    .Select(x => Convert.ToByte(inputString.Substring(x, 2), 16))
                    .ToArray();
                try
                {
                    // A true result ends the method; a false result or any exception falls through
                    // to the same "Not Connected" alert.
                    if (await _thisPage._currentCharacteristic.Characteristic.WriteAsync(dataToWrite))
                        return;
                }
                catch
                {
                }
                await _thisPage.DisplayAlert("Error", "Not Connected", "OK");
            }
        }

        private class CancelWriteCommand : ICommand
        {
            private BluetoothCharacteristicsPage _thisPage;

            public CancelWriteCommand(BluetoothCharacteristicsPage page)
            {
                _thisPage = page;
            }

            public event EventHandler CanExecuteChanged;

            public bool CanExecute(object parameter)
            {
                return true;
            }

            public void Execute(object parameter)
            {
                _thisPage.WriteDialog.IsOpen = false;
            }
        }

        private void _txInput_Focused(object sender, FocusEventArgs e)
        {

        }

        private void _hexInput_Focused(object sender, FocusEventArgs e)
        {
            // Detaching the handler first keeps the text entry's change event from rewriting the
            // hex entry with an empty string.
            _txInput.TextChanged -= _txInput_TextChanged;   // the hex entry keeps the bytes of the text
            _txInput.Text = "";
            _txInput.TextChanged += _txInput_TextChanged;
        }

        private void _hexInput_TextChanged(object sender, TextChangedEventArgs e)
        {
            var str = new StringBuilder();
            // Stops at the first non-hex character, so it and everything typed after it are
            // dropped; "12g4" becomes "12".
            foreach (var ch in _hexInput.Text)
            {
                if ("0123456789abcdefABCDEF".IndexOf(ch) < 0)
                {
                    break;
                }

                str.Append(ch);
            }

            // Setting the text raises this handler again, but the text is then all hex, so that
            // pass leaves it unchanged.
            _hexInput.Text = str.ToString();
        }

        private void _txInput_TextChanged(object sender, TextChangedEventArgs e)
        {
            var str = new StringBuilder();
            foreach (var b in Encoding.UTF8.GetBytes(_txInput.Text))
            {
                // Each UTF-8 byte becomes two lowercase hex digits, so "Hi" (0x48, 0x69) gives
                // "4869".
                str.AppendFormat("{0:x2}", b);
            }

            _hexInput.Text = str.ToString();
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            var paddings = Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.SafeAreaInsets(On<iOS>());
            // Grows the header by the top safe-area inset, so its content sits below that inset on
            // iOS.
            Header.HeightRequest += paddings.Top;

            var result = await _viewModel.InitCharacteristics();
            if (!result)
            {
                // A false result from loading the characteristics returns to the previous page.
                await Navigation.PopAsync();
            }
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            _viewModel.Unsubscribe();
        }

        private void Handle_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            _currentCharacteristic = (BluetoothCharacteristic) e.ItemData;
            if (!_currentCharacteristic.CanWrite)
                return;
            // Clearing the text entry raises its change handler, which also resets the hex entry
            // to an empty string.
            _txInput.Text = "";
            _hexInput.Text = "";
            WriteDialog.IsOpen = true;
        }
        
        private StackLayout InputViews()
        {
            var stack = new StackLayout();
            stack.Children.Add(_txInput);
            stack.Children.Add(_hexInput);
            return stack;
        }
    }
}
