/*
 * Code-behind for a dialog that shows a bindable Headline and Caption, raising PropertyChanged
 * when either changes. When the window loads it makes its rendering background transparent,
 * extends the window frame into the client area with margins scaled to the screen DPI, and lays a
 * half-transparent white brush over the grid; if the native library is missing it sets the
 * application's main window background to WhiteSmoke instead.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace LANRORIA.Lync.OMSip2Lync.Configurator.SharedResources.ProcedureDialog
{
    /// <summary>
    /// Interaction logic for TryCancelDialog.xaml
    /// </summary>
    public partial class TryCancelDialog : Window, INotifyPropertyChanged
    {
        private string m_headline = "Canceling...";
        private string m_caption = "Try-Cancel";

        public string Headline
        {
            get
            {
                return this.m_headline;
            }

            set
            {
                if (this.m_headline != value)
                {
                    this.m_headline = value;
                    this.OnPropertyChanged("Headline");
                }
            }
        }

        public string Caption
        {
            get
            {
                return this.m_caption;
            }

            set
            {
                if (this.m_caption != value)
                {
                    this.m_caption = value;
                    this.OnPropertyChanged("Caption");
                }
            }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public TryCancelDialog(string title)
        {
            InitializeComponent();
            // Sets the window's own title bar text; Caption and Headline keep their defaults until
            // assigned.
            this.Title = title;
        }

        /// <summary>
        /// Occurs when this Window is Loaded
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                IntPtr mainWindowPtr = new WindowInteropHelper(this).Handle;
                HwndSource mainWindowSrc = HwndSource.FromHwnd(mainWindowPtr);
                // Alpha zero clears the Win32 composition surface to transparent instead of the
                // default background.
                mainWindowSrc.CompositionTarget.BackgroundColor = System.Windows.Media.Color.FromArgb(0, 0, 0, 0);

                Graphics g = Graphics.FromHwnd(mainWindowPtr);
                float dpiX = g.DpiX;
                float dpiY = g.DpiY;

                NonClientRegionAPI.MARGINS margins;
                // Margins are given at 96 DPI and scaled; at 144 DPI the ratio is 1.5, so 5
                // becomes 8 (Convert.ToInt32 rounds 7.5 to even) and 80 becomes 120.
                margins.cxLeftWidth = Convert.ToInt32(5 * (dpiX / 96));
                margins.cxRightWidth = Convert.ToInt32(5 * (dpiX / 96));
                margins.cyTopHeight = Convert.ToInt32(80 * (dpiX / 96));
                margins.cyBottomHeight = Convert.ToInt32(-5 * (dpiX / 96));
                NonClientRegionAPI.DwmExtendFrameIntoClientArea(mainWindowSrc.Handle, ref margins);

                // Alpha 128 makes the grid white at about half opacity over the extended frame.
                masterGrid.Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(128, 255, 255, 255));
            }
            catch (DllNotFoundException)
            {
                // Only DllNotFoundException is handled here; the WhiteSmoke brush goes to the
                // application's main window.
                Application.Current.MainWindow.Background = System.Windows.Media.Brushes.WhiteSmoke;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
