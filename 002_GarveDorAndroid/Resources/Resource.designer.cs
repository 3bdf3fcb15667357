// The resource ids of the Android head (as aapt generates them).
namespace GarveDor.Droid
{
    public partial class Resource
    {
        public partial class Drawable
        {
            public const int info = 0x7f020000;
        }
    }
}
