/*
 * Runs a PDF signing session through PdfSignClient from a WPF window. Init creates the client for
 * the chosen DeviceType, and on success it subscribes SignEnd and enables the file and info
 * buttons. Picking a source derives a target path. Sign gathers the stroke thickness, stroke color
 * and fingerprint colors into a SignParam and starts the session, which ends through SignEnd or
 * Abort. The signClient field is shared by every handler and stays null until Init succeeds. A
 * registered window message caught in WndProc closes the window, and Closing removes that hook and
 * uninitializes the client.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;
using System.Windows.Media;
using PdfSign;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using MessageBox = System.Windows.MessageBox;
using Path = System.IO.Path;
using Rectangle = System.Windows.Shapes.Rectangle;
using SolidColorBrush = System.Windows.Media.SolidColorBrush;
using Color = System.Drawing.Color;

namespace WpfDemo
{
    public partial class MainWindow
    {
        /// <summary>
        /// Name given to RegisterWindowMessage; every process that registers the same name gets the
        /// same message id, which WndProc treats as a close request.
        /// </summary>
        private const string CLOSE_MESSAGE = "PPLD1000_Uninstall";

        /// <summary>
        /// Message id from RegisterWindowMessage, set in SourceInitialized.
        /// </summary>
        private uint closeMsg;
        private HwndSource hwndSource;
        private IntPtr myHandle = IntPtr.Zero;
        /// <summary>
        /// Assigned in Init and set back to null when initialization fails or throws, so the
        /// handlers that call it depend on a successful Init.
        /// </summary>
        private PdfSignClient signClient;

        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        public static extern uint RegisterWindowMessage(string msgName);

        public MainWindow()
        {
            InitializeComponent();

            // SourceInitialized is the first point where the Win32 handle exists, so the message
            // hook is installed there and not in the constructor.
            SourceInitialized += MainWindow_SourceInitialized;
            Closing += MainWindow_Closing;
        }

        private void MainWindow_SourceInitialized(object sender, System.EventArgs e)
        {
            var helper = new WindowInteropHelper(this);
            // EnsureHandle returns the window's HWND and creates it if it does not exist yet.
            myHandle = helper.EnsureHandle();
            hwndSource = HwndSource.FromHwnd(myHandle);
            if (hwndSource != null)
                hwndSource.AddHook(WndProc);
            // Because the id is shared across processes, another process can post this message to
            // close the window.
            closeMsg = RegisterWindowMessage(CLOSE_MESSAGE);
        }

        private void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            hwndSource.RemoveHook(WndProc);

            // Closing before a successful Init leaves signClient null, with nothing to detach or
            // uninitialize.
            if (signClient == null) return;
            // Detaching first means that once the client is uninitialized, SignEnd no longer
            // reaches this window's handlers.
            signClient.SignEnd -= SignClient_SignEnd;
            signClient.PPLD1000_UnInitial();
        }

        /// <summary>
        /// Shows the result code. View is enabled only on ERR_SUCCESS, and whatever the code, Abort
        /// is turned off and Sign is turned back on.
        /// </summary>
        private void SignClient_SignEnd(object sender, SignEndArgs e)
        {
            tbStatus.Text = "Sign ended. Result=" + e.ErrorCode;
            if (e.ErrorCode == ErrorCode.ERR_SUCCESS)
            {
                tbStatus.Text += "\nNew file is saved.";
                btnView.IsEnabled = true;
            }
            else if (e.ErrorCode == ErrorCode.ERR_SIGN_STOP)
            {
                tbStatus.Text += "\nFile not saved.";
            }

            btnAbort.IsEnabled = false;
            btnSign.IsEnabled = true;
        }

        private void BtnBrowseSource_OnClick(object sender, RoutedEventArgs e)
        {
            using (var dlg = new OpenFileDialog())
            {
                dlg.Filter = @"PDF Files (*pdf)|*pdf";
                dlg.Title = @"Open PDF file...";
                if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    tbSourceFile.Text = dlg.FileName;
                    try
                    {
                        // The target is built next to the source with a suffix, e.g. C:\docs\a.pdf
                        // gives C:\docs\a-signed.pdf.
                        var fileName = Path.GetFileNameWithoutExtension(dlg.FileName);
                        var dir = Path.GetDirectoryName(dlg.FileName);
                       
                        fileName += @"-signed.pdf";

                        tbTargetFile.Text = Path.Combine(dir, fileName);
                        btnBrowseTarget.IsEnabled = true;
                        btnSign.IsEnabled = true;
                        btnView.IsEnabled = false;
                        tbStatus.Text = @"Please click [Sign] button to start";
                    }
                    catch (System.Exception ex)
                    {
                        // Reached when the path helpers throw. tbSourceFile already holds the
                        // chosen name, but the target and button states set above are not updated.
                        var msg = @"Invalid PDF file:" + "\n" + dlg.FileName + "\n" + ex.Message;
                        MessageBox.Show(this, msg, "", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
            }
        }

        private void BtnBrowseTarget_OnClick(object sender, RoutedEventArgs e)
        {
            using (var dlg = new SaveFileDialog())
            {
                // Seeds the dialog with the current target, usually the derived "-signed" path.
                dlg.FileName = tbTargetFile.Text;
                dlg.Filter = @"PDF Files (*pdf)|*pdf";
                dlg.Title = @"Save new PDF file...";
                if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    // The target must not be the source PDF file.
                    if (tbSourceFile.Text == dlg.FileName)
                    {
                        MessageBox.Show(this, @"You cannot save to the same PDF file.", "", MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }

                    // Updated only after the same-file check passes, so a rejected choice leaves
                    // the previous target in place.
                    tbTargetFile.Text = dlg.FileName;
                }
            }
        }

        private void BtnSign_OnClick(object sender, RoutedEventArgs e)
        {
            var fpColors = new List<Color>();
            // Only Rectangle children filled with a SolidColorBrush contribute, in panel order.
            // With no swatches added the list is empty.
            foreach (var child in colorPanel.Children)
            {
                if (!(child is Rectangle rectangle)) continue;

                if (!(rectangle.Fill is SolidColorBrush brush)) continue;

                // Copies each WPF color into a System.Drawing color channel by channel, alpha
                // included.
                fpColors.Add(Color.FromArgb(brush.Color.A, brush.Color.R, brush.Color.G, brush.Color.B));
            }

            // Black is used unless the stroke grid background is a solid brush.
            var color = Color.Black;
            if (strokeColorGrid.Background is SolidColorBrush brush2)
                color = Color.FromArgb(brush2.Color.A, brush2.Color.R, brush2.Color.G, brush2.Color.B);

            var signParam = new SignParam
            {
                InputFile = tbSourceFile.Text,
                OutputFile = tbTargetFile.Text,
                Password = null,
                StrokeThickness = (int) strokeSlider.Value,
                StrokeColor = color,
                FingerprintColors = fpColors,
            };

            // Only starts the session; the final outcome arrives later through SignEnd.
            var ret = signClient.PPLD1000_StartSign(signParam);

            tbStatus.Text = @"PPLD1000StartSign: " + ret;

            if (ret == ErrorCode.ERR_SUCCESS)
            {
                tbStatus.Text +=
                    "\nPlease start signing. " +
                    "\nClick [❌Close] on Sign Pad to finish signing. " +
                    "\nClick [Abort] to cancel.";

                btnSign.IsEnabled = false;
                btnView.IsEnabled = false;
                // Source and target are locked while a session runs so the paths cannot change
                // under it.
                btnBrowseSource.IsEnabled = btnBrowseTarget.IsEnabled = false;
                btnAbort.IsEnabled = true;
            }
        }

        private void BtnView_OnClick(object sender, RoutedEventArgs e)
        {
            // Only an existing target is handed to Process.Start, and any failure is shown as the
            // full exception text.
            if (File.Exists(tbTargetFile.Text))
            {
                try
                {
                    Process.Start(tbTargetFile.Text);
                }
                catch (System.Exception ex)
                {
                    MessageBox.Show(this, ex.ToString(), "", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            else
            {
                var msg = "Invalid target PDF file:" + "\n" + tbTargetFile.Text;
                MessageBox.Show(this, msg, "", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void BtnAbort_OnClick(object sender, RoutedEventArgs e)
        {
            // Sign is re-enabled as soon as Abort returns, without waiting for SignEnd.
            var ret = signClient.PPLD1000_Abort();

            tbStatus.Text = @"PPLD1000Abort: " + ret;

            btnAbort.IsEnabled = false;
            btnSign.IsEnabled = true;
        }

        private void BtnSetLogo_OnClick(object sender, RoutedEventArgs e)
        {
            using (var dlg = new OpenFileDialog())
            {
                dlg.Title = @"Select an Image";
                dlg.Filter = "Bitmap Image (.bmp)|*.bmp|Gif Image (.gif)|*.gif|JPEG Image (.jpg)|*.jpg|Png Image (.png)|*.png|Tiff Image (.tiff)|*.tiff";
                if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    // The status shows the code returned for the chosen image path.
                    var ret = signClient.PPLD1000_SetLogoImage(dlg.FileName);

                    tbStatus.Text = @"PPLD1000ShowLogoImage: " + ret;
                }
            }
        }

        private void BtnVersion_OnClick(object sender, RoutedEventArgs e)
        {
            var version = signClient.PPLD1000_GetVersion();
            tbStatus.Text = @"PPLD1000GetVersion: " + version;
        }

        private void BtnSerial_OnClick(object sender, RoutedEventArgs e)
        {
            var serial = signClient.PPLD1000_GetSerial();
            tbStatus.Text = @"PPLD1000GetSerial: " + serial;
        }

        private void BtnAddColor_OnClick(object sender, RoutedEventArgs e)
        {
            // Returns without opening the dialog once the panel already holds more than 10
            // children.
            if (colorPanel.Children.Count > 10) return;

            var dlg = new ColorDialog();
            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                var rectangle = new Rectangle
                {
                    Width = 28,
                    Height = 28,
                    Margin = new Thickness(1, 0, 1, 0),
                    Fill = new SolidColorBrush(
                        System.Windows.Media.Color.FromArgb(dlg.Color.A, dlg.Color.R, dlg.Color.G, dlg.Color.B))
                };
                colorPanel.Children.Add(rectangle);

                // Hidden only once a color was added; Clear Color brings it back.
                lbDefaultColor.Visibility = Visibility.Hidden;
            }

            // Checked after every click, including a cancelled dialog, so the button turns off
            // once the panel reaches 10 swatches.
            if (colorPanel.Children.Count >= 10)
            {
                btnAddColor.IsEnabled = false;
            }
        }

        private void BtnClearColor_OnClick(object sender, RoutedEventArgs e)
        {
            // After clearing, the next Sign sends an empty FingerprintColors list.
            colorPanel.Children.Clear();
            lbDefaultColor.Visibility = Visibility.Visible;
            btnAddColor.IsEnabled = true;
        }

        private void BtnStrokeColor_OnClick(object sender, RoutedEventArgs e)
        {
            var dlg = new ColorDialog();
            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                strokeColorGrid.Background = new SolidColorBrush(
                    System.Windows.Media.Color.FromArgb(dlg.Color.A, dlg.Color.R, dlg.Color.G, dlg.Color.B));
            }
        }

        /// <summary>
        /// async void because it is an event handler; Init catches its own exceptions, so none
        /// escape here.
        /// </summary>
        private async void BtnLD1000_OnClick(object sender, RoutedEventArgs e)
        {
            await Init(DeviceType.LD1000);
        }

        private async void BtnLD1000F_OnClick(object sender, RoutedEventArgs e)
        {
            await Init(DeviceType.LD1000F);
        }

        /// <summary>
        /// Creates and initializes the client; the device buttons come back only on failure, so
        /// after success the device type is fixed for this window.
        /// </summary>
        private async Task Init(DeviceType type)
        {
            try
            {
                btnLD1000F.IsEnabled = btnLD1000.IsEnabled = false;
                progress.Visibility = Visibility.Visible;

                signClient = new PdfSignClient();

                // RelativeSearchPath is null in the default domain, so the logo is normally looked
                // up in the application's base directory.
                var dir = AppDomain.CurrentDomain.RelativeSearchPath ?? AppDomain.CurrentDomain.BaseDirectory;
                var logoFile = Path.Combine(dir, "logo file.jpg");

                var ret = await signClient.PPLD1000_InitialAsync(type, logoFile);
                progress.Visibility = Visibility.Hidden;
                tbStatus.Text = string.Format("PPLD1000Initial {0}: {1}", type, ret);

                if (ret == ErrorCode.ERR_SUCCESS)
                {
                    // Subscribed only on success, which matches the unsubscribe in Closing that
                    // runs only when signClient is non-null.
                    signClient.SignEnd += SignClient_SignEnd;
                    tbStatus.Text += "\nPlease select a PDF file.";
                    btnBrowseSource.IsEnabled = true;
                    btnVersion.IsEnabled = btnSerial.IsEnabled = btnSetLogo.IsEnabled = true;
                    // The fingerprint color buttons are enabled only for LD1000F.
                    if (type == DeviceType.LD1000F)
                        btnClearColor.IsEnabled = btnAddColor.IsEnabled = true;
                }
                else
                {
                    btnLD1000F.IsEnabled = btnLD1000.IsEnabled = true;
                    // Dropping the failed client lets the user retry with either device type.
                    signClient = null;
                    if (ret == ErrorCode.ERR_TRIAL_EXPIRED)
                        tbStatus.Text += "\nThe trial SDK has expired, please contact SollaNo.";
                }
            }
            catch (System.Exception e)
            {
                progress.Visibility = Visibility.Hidden;
                btnLD1000F.IsEnabled = btnLD1000.IsEnabled = true;
                signClient = null;
                tbStatus.Text = "Initial error: " + e;
            }
        }

        /// <summary>
        /// Runs for every message the window receives and closes the window when the registered
        /// close message arrives.
        /// </summary>
        private IntPtr WndProc(IntPtr hWindow, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Check message coming to our message pump...
            if (msg == (int) closeMsg)
                // Yes...close
                Close();

            // handled is left false, so WPF still processes every message, including the close
            // message.
            return IntPtr.Zero;
        }
    }
}
