using System.Windows;
using Microsoft.Phone.Controls;

namespace FunnyRecorder
{
    public partial class App : Application
    {
        /// <summary>
        /// The frame that the phone navigates to the start page named in WMAppManifest.xml.
        /// </summary>
        public PhoneApplicationFrame RootFrame { get; private set; }

        public App()
        {
            // XAML initialization
            InitializeComponent();
            // phone-specific initialization
            RootFrame = new PhoneApplicationFrame();
            RootVisual = RootFrame;
        }
    }
}
