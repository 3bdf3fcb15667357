// Stands in for Xamarin.Essentials.Clipboard: the phone's clipboard, kept in memory.
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    /// <summary>
    /// Unlike Xamarin.Essentials, this stub has no HasText or ClipboardContentChanged.
    /// </summary>
    public static class Clipboard
    {
        static volatile string _text;

        public static Task SetTextAsync(string text)
        {
            _text = text;
            return Task.CompletedTask;
        }

        public static Task<string> GetTextAsync()
        {
            return Task.FromResult(_text);
        }
    }
}
