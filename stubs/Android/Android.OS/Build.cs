// Stands in for Android.OS.Build, Build.VERSION, BuildVersionCodes and Bundle.
using Android.Content.PM;
using System;

namespace Android.OS
{
    public static class Build
    {
        /// <summary>As on Android 8 and later, where apps no longer see the hardware serial.</summary>
        [Obsolete("deprecated")]
        public static string Serial => "unknown";

        /// <summary>
        /// SdkInt here follows the app's manifest, whereas on a device it is the API level of the
        /// Android version running.
        /// </summary>
        public static class VERSION
        {
            /// <summary>The app's android:targetSdkVersion (else minSdkVersion, else 1) from AndroidManifest.xml.</summary>
            public static BuildVersionCodes SdkInt => (BuildVersionCodes)PackageManifest.Current.TargetSdkVersion;
        }
    }

    public enum BuildVersionCodes
    {
        Base = 1,
        Base11 = 2,
        Cupcake = 3,
        Donut = 4,
        Eclair = 5,
        Eclair01 = 6,
        EclairMr1 = 7,
        Froyo = 8,
        Gingerbread = 9,
        GingerbreadMr1 = 10,
        Honeycomb = 11,
        HoneycombMr1 = 12,
        HoneycombMr2 = 13,
        IceCreamSandwich = 14,
        IceCreamSandwichMr1 = 15,
        JellyBean = 16,
        JellyBeanMr1 = 17,
        JellyBeanMr2 = 18,
        Kitkat = 19,
        KitkatWatch = 20,
        Lollipop = 21,
        LollipopMr1 = 22,
        M = 23,
        N = 24,
        NMr1 = 25,
        O = 26,
        OMr1 = 27,
        P = 28,
        Q = 29,
        R = 30,
        S = 31,
        SV2 = 32,
        Tiramisu = 33,
        UpsideDownCake = 34,
        VanillaIceCream = 35,
        Baklava = 36,
        CurDevelopment = 10000
    }

    public class Bundle : Java.Lang.Object
    {
    }
}
