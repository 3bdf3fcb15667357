/*
 * Pairs an integer value with the text shown for it in a list.
 */
namespace GarveDor.Models
{
    public class ComboOpt
    {
        public int Value { get; set; }
        public string Display { get; set; }
    }
}
