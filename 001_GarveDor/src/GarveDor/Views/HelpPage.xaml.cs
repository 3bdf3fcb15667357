/*
 * Shows a help glossary that pairs icon names with their meanings in a list view, and adds the iOS
 * top safe-area inset to the header height. The constructor fills and binds the list once.
 * OnAppearing uses a flag so the inset is added only on the first appearance, even when the page
 * is shown again.
 */
using GarveDor.Models;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.Xaml;

namespace GarveDor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class HelpPage : ContentPage
    {
        /// <summary>
        /// Icon and description pairs that serve as the list view's items; they are built once per
        /// page instance.
        /// </summary>
        List<ImageDefinition> ImageGlossary;
        /// <summary>
        /// Set after the header has been padded, so later appearances do not add the inset again.
        /// </summary>
        bool _safeAreaApplied;
        
        public HelpPage()
        {
            // Must run before HelpListView and Header are used, since it creates the named XAML
            // elements.
            InitializeComponent();

            // List order is the display order; each entry holds an image name and the text shown
            // beside it.
            ImageGlossary = new List<ImageDefinition>
            {
                new ImageDefinition{ Image = "inactive_device.png", Description="Device is inactive (Equipment View only)"},
                new ImageDefinition{ Image = "bell.png", Description="There are active alerts (Equipment View only)" },
                new ImageDefinition{ Image = "OK.png", Description="Device is reporting regularly"},
                new ImageDefinition{ Image = "Warning.png", Description="Device has not reported in the past 2 upload intervals"},
                new ImageDefinition{ Image = "NotOK.png", Description="Device has not reported in the past 5 upload intervals"},
                new ImageDefinition{ Image = "xactivate.png", Description="Wireless device is not yet provisioned or additional configuration is required (time zone)"},
                new ImageDefinition{ Image = "ic_wrench_wait", Description="Device is entering set-up mode"},
                new ImageDefinition{ Image = "ic_wrench", Description="Device is in set-up mode"},
                new ImageDefinition{ Image = "ic_wrench_off", Description="Device is exiting set-up mode"},
                new ImageDefinition{ Image = "battery0.png", Description="Battery level is zero or unknown"},
                new ImageDefinition{ Image = "battery3.png", Description="Battery level"},
                new ImageDefinition{ Image = "signal0.png", Description="Signal strength is zero or unknown"},
                new ImageDefinition{ Image = "signal3.png", Description="Signal strength"},
                new ImageDefinition{ Image = "favorite.png", Description="Favorite sensor"},
                new ImageDefinition{ Image = "user.png", Description="Your location"},
                new ImageDefinition{ Image = "icons/ico_location.png", Description="Device location"},
                new ImageDefinition{ Image = "ic_details", Description="Get device details"},
                new ImageDefinition{ Image = "ic_settings", Description="Configure device"},
                new ImageDefinition{ Image = "ic_thermometer", Description="Get device current conditions"},
                new ImageDefinition{ Image = "upload.png", Description="Force immediate upload"},
                new ImageDefinition{ Image = "ic_flashdrive", Description="Save data to a USB flash device"}
            };
            // The list is bound once here, and nothing else changes it while the page lives.
            HelpListView.ItemsSource = ImageGlossary;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // The inset is read each time the page appears, but only the first reading is applied.
            Thickness safeInsets = On<Xamarin.Forms.PlatformConfiguration.iOS>().SafeAreaInsets();
            if (!_safeAreaApplied)
            {
                // With a header HeightRequest of 60 and a top inset of 44, the first appearance
                // makes it 104, and later appearances leave it at 104.
                Header.HeightRequest += safeInsets.Top;
                _safeAreaApplied = true;
            }
        }

    }
}
