using System.Collections.Generic;
using System;
using System.Linq;
using System.Windows;
using System.IO;

using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;

using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Runtime.InteropServices;

using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using System.IO.MemoryMappedFiles;

using Fleck;
using Newtonsoft.Json;
using WeldaZa.Class;
using DrawingPoint = System.Drawing.Point;

namespace WeldaZa
{
    /// <summary>
    /// MainWindow.xaml 的互動邏輯
    /// </summary>   

    public partial class MainWindow : Window
    {
        // "Language Setting Value" definition:
        private const int UILangID_CHT = 1;
        /// <summary>
        /// Language ids 1 to 3 are what GetUILangId returns or reads from the UILangID key. The
        /// switch in MainWindow_Loaded sends any value other than 1 or 2 to the English texts.
        /// </summary>
        private const int UILangID_CHS = 2;
        private const int UILangID_ENG = 3;

        /// <summary>
        /// Non-null only while the settings dialog is open. Both the Closing handler and the exit
        /// menu item shut it down and null it.
        /// </summary>
        private SettingWnd m_SettingWnd;

        /// <summary>
        /// Registering the same string gives the same message id in every process, which is how
        /// this window and the helper process agree on the numbers of the RWM messages below.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "RegisterWindowMessage", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern uint RegisterWindowMessage(string lpString);

        /// <summary>
        /// PostMessage only queues the message and returns at once. It is used both to send
        /// requests to the helper's window and to re-queue work onto this window's own message
        /// loop.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "PostMessage", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int PostMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// The tray icon is the only visible UI. Its tooltip text and menu captions are filled in
        /// by MainWindow_Loaded according to the UI language.
        /// </summary>
        private System.Windows.Forms.NotifyIcon ni = new System.Windows.Forms.NotifyIcon();

        private System.Windows.Forms.ContextMenu trayIconMenu = new System.Windows.Forms.ContextMenu();
        private System.Windows.Forms.MenuItem settingServiceMenuItem = new System.Windows.Forms.MenuItem();
        private System.Windows.Forms.MenuItem exitServiceMenuItem = new System.Windows.Forms.MenuItem();

        /// <summary>
        /// Mirrors the AutoLaunch INI key. When the settings dialog is accepted it also decides
        /// whether the Run registry entry is written or deleted.
        /// </summary>
        private bool m_bEnableAutoReboot = true;
        private int m_nUILangId;
        private bool m_bEnableErrorLog = false;
        /// <summary>
        /// The default applies when the INI value is not an integer. There is no range check, so
        /// any parsed integer is used to build the listening URL.
        /// </summary>
        private int m_nWebSocketPortNumber = 6089;
        /// <summary>
        /// Obtained in MainWindow_Loaded. It is the target for self-posted UDM messages and is
        /// passed to the helper on its command line. The helper's handle stays zero until the
        /// INITIAL_DEVICE response carries it in wParam.
        /// </summary>
        private System.IntPtr m_MainWndHandle = System.IntPtr.Zero;
        private System.IntPtr m_FenmeViaMgrMainWndHandle = System.IntPtr.Zero;

        /// <summary>
        /// These strings must match the ones the helper registers. Otherwise the message ids differ
        /// and WndProc never recognizes the helper's replies.
        /// </summary>
        private uint m_RWM_ForciblyShutdown = RegisterWindowMessage("LANLERO_Uninstall");
        private uint m_RWM_RequestCmdToFenmeViaMgr = RegisterWindowMessage("REQUEST_CMD_TO_FENMEVIAMGR");
        private uint m_RWM_ResponseCmdFromFenmeViaMgr = RegisterWindowMessage("RESPONSE_CMD_FROM_FENMEVIAMGR");
        private uint m_RWM_SignDataFromFenmeViaMgr = RegisterWindowMessage("SIGN_DATA_FROM_FENMEVIAMGR");
        private uint m_RWM_StartRenderSignDataOnWeldaZa = RegisterWindowMessage("START_RENDER_SIGN_DATA_ON_WELDAZA");

        /// <summary>
        /// Keyed by the client's TCP port. Window messages carry only that port as an int, and the
        /// handlers use it to find the socket again.
        /// </summary>
        private IDictionary<int, IWebSocketConnection> m_wscSockets; //<port, Socket>
        private WebSocketServer m_wsServer;

        /// <summary>
        /// The list holds structs, so an element read by index is a copy. Every method that changes
        /// an entry writes it back with m_SignCanvasObjList[index] = copy.
        /// </summary>
        public List<_SignCanvasObj> m_SignCanvasObjList = new List<_SignCanvasObj>(10);

        /// <summary>
        /// Pen states as they appear in _SignInkData.nState: 1 starts a stroke, 2 continues it, 3
        /// ends it and triggers a render.
        /// </summary>
        private byte TELRARIX_LD1000_PENDOWN = 1;
        private byte TELRARIX_LD1000_PENMOVE = 2;
        private byte TELRARIX_LD1000_PENUP = 3;

        /// <summary>
        /// Reported as Data in the reply to WSCMD_GET_VERSION.
        /// </summary>
        private string m_strFenmeViaDriverVersion = "V1.0.0";

        /// <summary>
        /// Set when a request is forwarded to the helper. Helper responses use these two fields to
        /// pick the reply socket and fill its Command field. Only the latest forwarded request is
        /// remembered.
        /// </summary>
        private int m_nLastCommandID = (int)WSCMDIDList.WSCMD_UNKNOWN;
        private int m_nLastWSClientPort;
        /// <summary>
        /// Taken from Data.type of the push command and echoed back as a string in NAVIGATE,
        /// SAVEASPDF and ExitWebPage replies.
        /// </summary>
        private int m_nPushWebPageType;
        /// <summary>
        /// Port of the client that sent WSCMD_INITIAL. The ExitWebPage notices for sign-completed
        /// and review-completed go to this port, not to the page that sent them.
        /// </summary>
        private int m_nConsoleWebPageClientPort;
        private string m_strURL = string.Empty;
        private bool m_bEnableMouse = false;
        private int m_nServiceReviewScore = 0;
        /// <summary>
        /// Holds one message that arrived before OnOpen had registered its socket. The UDM_CHECK
        /// retry loop in WndProc replays it.
        /// </summary>
        private IWebSocketConnection m_currentSocket;

        private string m_strCurrentMessage = string.Empty;
        /// <summary>
        /// The last canvas description received. It supplies the canvas UID, the rectangle used by
        /// the fingerprint check and the size used when saving an image.
        /// </summary>
        private _RxUpdateSignCanvasInfo m_currentUpdateSignCanvasInfo;
        /// <summary>
        /// Port of the page whose canvas has a positive rectangle. Every rendered PNG from
        /// ResponseSignCanvas is sent to this port.
        /// </summary>
        private int m_nSignWebPageClientPort;

        /// <summary>
        /// Client pen values are clamped into these ranges. For example, a width level of 0 becomes
        /// 1, 15 becomes 10, and a style of 7 becomes 2.
        /// </summary>
        private const int MIN_PEN_WIDTH_LEVEL = 1;
        private const int MAX_PEN_WIDTH_LEVEL = 10;
        private const int MIN_PEN_STYLE = 1;
        private const int MAX_PEN_STYLE = 2;
        private const int PEN_STYLE_WITH_PRESSURE = 1;
        private const int PEN_STYLE_FIX = 2;
        /// <summary>
        /// A margin of -1 means no crop. SaveSignCanvasImage crops only when the client supplied a
        /// margin of 0 or more.
        /// </summary>
        private string m_strOutputSignCanvasImageFilePath = string.Empty;
        private int m_nCropImageHorizontalMargin = -1;
        private int m_nCropImageVerticalMargin = -1;
        private string m_strOutputSignPDFFilePath = string.Empty;
        private string m_strOutputSignHTMLFilePath = string.Empty;

        /// <summary>
        /// Paths are stored while the message is parsed and used later by
        /// ProcessRequestFromWebSocket on the UI thread.
        /// </summary>
        private string m_strInputFilePathToGetBase64Data = string.Empty;
        private string m_strToBeDeletedLocalFilePath = string.Empty;

        /// <summary>
        /// Sentinel bounds. Left and top start high and right and bottom start at -1, so the first
        /// recorded point replaces all four. A right edge still below 0 means no ink has been
        /// recorded.
        /// </summary>
        private MyRect m_rcCropSignImage = new MyRect(9999, 9999, -1, -1);

        /// <summary>
        /// Raw pad coordinates span 0..LD1000_PAD_WIDTH and 0..LD1000_PAD_HEIGHT and are scaled to
        /// this screen size. For example, raw x 10846 maps to 10846*1280/21692 = 640 pixels.
        /// </summary>
        private const int LD1000_SCREEN_WIDTH = 1280;
        private const int LD1000_SCREEN_HEIGHT = 800;

        private const int LD1000_PAD_WIDTH = 21692;
        private const int LD1000_PAD_HEIGHT = 13564;

        /// <summary>
        /// Set from the error code of the INITIAL_DEVICE response: true only when that code is
        /// ERRID_NO_ERROR.
        /// </summary>
        private bool m_bSignPadConnected = false;
        private bool m_bLANLEROF_DeviceConnected = false;

        /// <summary>
        /// These private ids are only ever posted by this window to itself. They move work from
        /// WebSocket callbacks onto the UI thread.
        /// </summary>
        private const uint WM_USER = 0x0400;
        private const uint UDM_REQUEST_FROM_WEBSOCKET = WM_USER + 100;
        private const uint UDM_REQUEST_FROM_WEBSOCKET_AND_NEED_TO_REQUEST_FENMEVIAMGR = WM_USER + 101;
        private const uint UDM_REQUEST_FROM_WEBSOCKET_AND_BACK_TO_CONSOLE_WEB_PAGE = WM_USER + 102;
        private const uint UDM_CHECK_IF_CURRENT_SOCKET_IS_INSIDE_SOCKETLIST = WM_USER + 103;

        // FenmeViaMgr.exe's MMF defintion:
        private int REQUEST_CMD_ID_NAVIGATE = 100;
        /// <summary>
        /// Request ids travel as wParam of m_RWM_RequestCmdToFenmeViaMgr, and the helper must use
        /// the same values. Requests with parameters first put JSON into the request memory-mapped
        /// file.
        /// </summary>
        private int REQUEST_CMD_ID_SAVEASPDF = 101;
        private int REQUEST_CMD_ID_ZOOMIN = 102;
        private int REQUEST_CMD_ID_ZOOMOUT = 103;
        private int REQUEST_CMD_ID_ZOOMRESET = 104;
        private int REQUEST_CMD_ID_SHUTDOWN = 105;
        private int REQUEST_CMD_ID_GET_SIGNPAD_ID = 106;
        private int REQUEST_CMD_ID_UPDATE_SIGN_CANVAS_RECT = 107;
        private int REQUEST_CMD_ID_HIDE_WEB_PAGE = 108;
        private int REQUEST_CMD_ID_ENABLE_MOUSE = 109;
        private int REQUEST_CMD_ID_CLEAR_SIGN_CANVAS_OBJ_DATA = 110;

        /// <summary>
        /// Response ids arrive in the high 16 bits of lParam of the RESPONSE message, and the error
        /// id arrives in the low 16 bits.
        /// </summary>
        private int RESPONSE_CMD_ID_INITIAL_DEVICE = 1;
        private int RESPONSE_CMD_ID_DEVICE_PRESSURE_INFO = 2;
        private int RESPONSE_CMD_ID_NAVIGATE = 3;
        private int RESPONSE_CMD_ID_SAVEASPDF = 4;
        private int RESPONSE_CMD_ID_ZOOMIN = 5;
        private int RESPONSE_CMD_ID_ZOOMOUT = 6;
        private int RESPONSE_CMD_ID_ZOOMRESET = 7;
        private int RESPONSE_CMD_ID_SHUTDOWN = 8;
        private int RESPONSE_CMD_ID_GET_SIGNPAD_ID = 9;
        private int RESPONSE_CMD_ID_UPDATE_SIGN_CANVAS_RECT = 10;
        private int RESPONSE_CMD_ID_HIDE_WEB_PAGE = 11;
        private int RESPONSE_CMD_ID_ENABLE_MOUSE = 12;
        private int RESPONSE_CMD_ID_CLEAR_SIGN_CANVAS_OBJ_DATA = 13;
        private int RESPONSE_CMD_ID_LANLEROF_DEVICE_CONNECTED = 14;
        private int RESPONSE_CMD_ID_GET_FP_IMAGE = 15;

        /// <summary>
        /// Room for a 2-byte length prefix plus the largest length a ushort can describe (65535
        /// bytes of UTF-8).
        /// </summary>
        private const int MMF_REQUEST_CMD_PARAMETERS_MAX_SIZE = 2 + UInt16.MaxValue;
        /// <summary>
        /// Created on the first write and shared with the helper by name. The response file below
        /// is created by the helper and opened here on the first read.
        /// </summary>
        private MemoryMappedFile m_MMF_RequestCmdParameters;
        private MemoryMappedViewAccessor m_MMVAccessor_RequestCmdParameters;

        private MemoryMappedFile m_MMF_ResponseCmdResults;
        private MemoryMappedViewAccessor m_MMVAccessor_ResponseCmdResults;

        /// <summary>
        /// Compared with the low word of the response lParam after it is cast to short. For
        /// example, a low word of 0xFFFC reads as -4, which is ERRID_LD1000_FailedToOpenDevice.
        /// </summary>
        private int ERRID_NO_ERROR = 0x00000000;
        private int ERRID_INPUT_PARAMETER = -0x00000001;
        private int ERRID_EXCEPTION = -0x00000002;

        private int ERRID_LD1000_SignPad_Not_Found = -0x00000003;
        private int ERRID_LD1000_FailedToOpenDevice = -0x00000004;
        private int ERRID_LD1000_SignPad_Not_Connected = -0x00000005;
        private int ERRID_LD1000_FailedToSaveAsPDF = -0x00000006;

        private int ERRID_LD1000F_FailedToOpenFPDevice = -0x00000007;

        private int MAX_SIGN_CANVAS_OBJS = 10;
        /// <summary>
        /// Set by the DEVICE_PRESSURE_INFO response and used as the divisor in pressure-based pen
        /// widths. It stays 0 until that response arrives.
        /// </summary>
        private int m_nSignPadMaxPressure;

        /// <summary>
        /// The fingerprint image is drawn at 0.55 times the canvas height and keeps the 256:288
        /// width-to-height ratio, centred on the canvas.
        /// </summary>
        private int FP_IMAGE_X = 256;
        private int FP_IMAGE_Y = 288;
        private float TARGET_RATIO_OF_FPIMAGEHEIGHT_ON_SIGN_CANVAS_HEIGHT = 0.55f;
        /// <summary>
        /// Path of the temporary fingerprint image reported by the helper. It is deleted when a new
        /// one arrives or when the canvas is cleared.
        /// </summary>
        private string m_strFPRedImageFilePath = string.Empty;
        private MyRect m_rcCropFPImage = new MyRect(9999, 9999, -1, -1);

        public enum PUSH_WEBPAGE_TYPE_LIST
        {
            PUSH_WEBPAGE_TYPE_AD = 1,
            PUSH_WEBPAGE_TYPE_SIGN = 2,
            PUSH_WEBPAGE_TYPE_MULTI_SIGN = 3,
            PUSH_WEBPAGE_TYPE_SERVICE_REVIEWS = 4
        }

        /// <summary>
        /// Negative values are error replies produced by ProcessCurrentClientMessage. Positive
        /// values are the Command numbers clients send and are echoed back in replies.
        /// </summary>
        public enum WSCMDIDList
        {
            WSCMD_UNKNOWN = -9999,
            WSCMD_INVALID_URL_PATH = -1,
            WSCMD_OUT_OF_COMMAND_RANGE = -2,
            
            WSCMD_INITIAL = 1,
            WSCMD_GET_VERSION = 2,
            WSCMD_GET_SIGNPAD_ID = 3,
            WSCMD_UNINITIAL = 4,
            WSCMD_SIGN_COMPLETED = 5,
            WSCMD_SERVICE_REVIEWS_COMPLETED = 6,
            WSCMD_UPDATE_SIGN_CANVAS_INFO = 7,
            WSCMD_PUSH_WEBPAGE_TO_SIGNPAD = 8,
            WSCMD_ENABLE_MOUSE = 9,
            WSCMD_CLEAR_SIGN_CANVAS_DATA = 10,
            WSCMD_SAVE_SIGN_CANVAS_IMAGE = 11,
            WSCMD_SAVE_WEBPAGE_AS_PDF_FILE = 12,
            WSCMD_GetBase64DataFromFilePath = 13,
            WSCMD_DeleteLocalFile = 14
        }

        /// <summary>
        /// Startup keeps only one instance, stops after the trial cutoff, creates WeldaZa.ini with
        /// defaults if it is missing, then loads settings. All window-handle work waits for Loaded.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            // If another process with the same name is running, this instance closes and exits at
            // once, so only the first instance ever owns the WebSocket port.
            Process[] processes = Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName);

            if (processes.Length > 1)
            {
                Close();
                System.Environment.Exit(0);
                return;
            }

            // After the cutoff the process shows a localized notice and exits before any settings
            // are read or the server is started.
            DateTime dtDeadLine = new DateTime(2022, 07, 01);

            if (DateTime.Compare(DateTime.Now, dtDeadLine) > 0)
            {//已逾期

                // The culture name must match exactly. Any other Chinese culture, such as zh-HK,
                // gets the English message.
                System.Globalization.CultureInfo ci = System.Globalization.CultureInfo.CurrentUICulture;
                var strLang = ci.Name;

                if (strLang == "zh-TW")
                {//中文繁體    
                    System.Windows.MessageBox.Show("已超出試用時間! 請聯絡蒙恬科技。", "蒙恬LD1000開發包");

                }
                else if (strLang == "zh-CN")
                {//中文簡體      
                    System.Windows.MessageBox.Show("已超出试用时间! 请联系蒙恬科技。", "蒙恬LD1000开发包");

                }
                else
                {//ENG
                    System.Windows.MessageBox.Show("The trial SDK has expired, please contact SollaNo.", "SollaNo LD1000 SignSDK");
                }

                // Close alone would not stop the constructor. Environment.Exit ends the process
                // immediately.
                Close();

                System.Environment.Exit(0);
                return;
            }


            string strProgramData, strSettingsINIPath;
            // Settings live in the per-user roaming ApplicationData folder, not in ProgramData.
            strProgramData = System.Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            strSettingsINIPath = strProgramData + "\\WeldaZa.ini";

            // Only a missing file is seeded with defaults. An existing file with missing keys
            // keeps its gaps, and the reads below fall back.
            if (!File.Exists(strSettingsINIPath))
            {
                //如果沒有此檔案，建立並初始化相關值
                IniFile ini_gen = new IniFile(strSettingsINIPath);

                ini_gen.Write("AutoLaunch", "yes", "Settings");
                ini_gen.Write("ErrorLog", "no", "Settings");
                ini_gen.Write("WebSocket Port", "6089", "Settings");
            }


            // The value "yes" in any letter case enables the setting; any other text disables it.
            // ErrorLog below follows the same rule.
            IniFile ini = new IniFile(strSettingsINIPath);
            string strAutoLaunchYN = ini.Read("AutoLaunch", "Settings");
            if (strAutoLaunchYN.Equals("yes", StringComparison.OrdinalIgnoreCase))
            {
                m_bEnableAutoReboot = true;
            }
            else
            {
                m_bEnableAutoReboot = false;
            }

            string strErrorLogYN = ini.Read("ErrorLog", "Settings");
            if (strErrorLogYN.Equals("yes", StringComparison.OrdinalIgnoreCase))
            {
                m_bEnableErrorLog = true;
            }
            else
            {
                m_bEnableErrorLog = false;
            }


            int nPortNumber = 0;
            string strPortNumber = ini.Read("WebSocket Port", "Settings");
            // A non-numeric value such as "abc" falls back to 6089. A numeric one is used as read.
            if (int.TryParse(strPortNumber, out nPortNumber))
            {
                m_nWebSocketPortNumber = nPortNumber;
            }
            else
            {
                m_nWebSocketPortNumber = 6089;
            }

            // The window handle needed for the message hook and for PostMessage exists only once
            // the window has loaded, so that setup happens in MainWindow_Loaded.
            this.Loaded += new RoutedEventHandler(MainWindow_Loaded);

            this.Closing += MainWindow_Closing;

        }

        /// <summary>
        /// Teardown order: close the settings dialog, drop sockets, dispose the server, ask the
        /// helper to shut down, release both memory-mapped files, then discard the canvas objects.
        /// </summary>
        private void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            DebugWriter.WriteLog("MainWindow_Closing() enter...");

            if (m_SettingWnd != null)
            {
                m_SettingWnd.ForciblyShutdown();
                m_SettingWnd = null;
            }

            if (m_wscSockets != null)
            {
                if (m_wscSockets.Count > 0)
                {
                    m_wscSockets.Clear();
                }
                m_wscSockets = null;
            }

            if(m_wsServer != null)
            {
                m_wsServer.Dispose();
                m_wsServer = null;
            }

            // The shutdown request goes out only if the helper's handle is known. PostMessage does
            // not wait, so the helper's reply may never be handled once this window is gone.
            if (m_FenmeViaMgrMainWndHandle != System.IntPtr.Zero)
            {
                PostMessage(m_FenmeViaMgrMainWndHandle, m_RWM_RequestCmdToFenmeViaMgr, (IntPtr)REQUEST_CMD_ID_SHUTDOWN, IntPtr.Zero);
            }

            // Each view accessor is disposed before the memory-mapped file it was created from.
            if (m_MMVAccessor_RequestCmdParameters != null)
            {
                m_MMVAccessor_RequestCmdParameters.Dispose();
                m_MMVAccessor_RequestCmdParameters = null;
            }
            if (m_MMF_RequestCmdParameters != null)
            {
                m_MMF_RequestCmdParameters.Dispose();
                m_MMF_RequestCmdParameters = null;
            }


            if (m_MMVAccessor_ResponseCmdResults != null)
            {
                m_MMVAccessor_ResponseCmdResults.Dispose();
                m_MMVAccessor_ResponseCmdResults = null;
            }
            if (m_MMF_ResponseCmdResults != null)
            {
                m_MMF_ResponseCmdResults.Dispose();
                m_MMF_ResponseCmdResults = null;
            }

            // Passing false empties the canvas list itself as well as each ink list.
            ClearSignCanvasObjData(false);

            DebugWriter.WriteLog("MainWindow_Closing() - leave !");
        }


        /// <summary>
        /// Enables or disables logging, reads the DPI setting, hooks WndProc, builds the localized
        /// tray menu and only then starts the WebSocket server.
        /// </summary>
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            if (this.m_bEnableErrorLog == true)
            {
                DebugWriter.DebugOn();
            }
            else
            {
                DebugWriter.DebugOff();
            }

            DebugWriter.WriteLog("MainWindow_Loaded() enter...");

            // Called before any canvas rectangle is converted, because the update-canvas path
            // divides by Util.dpiXRatio and Util.dpiYRatio.
            Util.GetDpiSetting(this);

            // Hooking the HwndSource routes registered and private messages into WndProc. Without
            // the hook, helper replies and self-posted work would be lost.
            m_MainWndHandle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            System.Windows.Interop.HwndSource source = System.Windows.Interop.HwndSource.FromHwnd(m_MainWndHandle);
            source.AddHook(WndProc);

            // The icon is loaded from an embedded WPF resource and wrapped as a WinForms icon for
            // the tray.
            System.IO.Stream iconStream = System.Windows.Application.GetResourceStream(new Uri(@"Images/WeldaZa.ico", UriKind.Relative)).Stream;

            ni.Icon = new System.Drawing.Icon(iconStream);
            ni.Visible = true;

            m_nUILangId = GetUILangId();
            switch (m_nUILangId)
            {
                case UILangID_CHT: //中文繁體    
                    ni.Text = "蒙恬LD1000網頁簽名驅動程式";
                    settingServiceMenuItem.Text = "服務設定";
                    exitServiceMenuItem.Text = "離開服務程式";

                    break;

                case UILangID_CHS://中文簡體      
                    ni.Text = "蒙恬LD1000网页签名驱动程序";
                    settingServiceMenuItem.Text = "服务设置";
                    exitServiceMenuItem.Text = "离开服务程序";
                    break;

                case UILangID_ENG: //ENG
                default:
                    ni.Text = "SollaNo LD1000 WebSign Driver";
                    settingServiceMenuItem.Text = "Service Settings";
                    exitServiceMenuItem.Text = "Exit Service";
                    break;
            }

            // Both menu items share one handler, which tells them apart by comparing the sender.
            settingServiceMenuItem.Click += new System.EventHandler(trayIconMenu_Click);
            exitServiceMenuItem.Click += new System.EventHandler(trayIconMenu_Click);

            trayIconMenu.MenuItems.Add(settingServiceMenuItem);
            trayIconMenu.MenuItems.Add(exitServiceMenuItem);

            ni.ContextMenu = this.trayIconMenu;

            // The server starts last so that the handle and hook exist before any client callback
            // can post work.
            InitWebSocketServer();

            DebugWriter.WriteLog("MainWindow_Loaded() - leave !");

        }

        /// <summary>
        /// Each recognized message is handled and returns 1. Anything else returns zero with
        /// handled left false, so WPF processes it normally.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Registered by the uninstaller-facing string. It hides the tray icon and closes the
            // window, which runs the full Closing teardown.
            if (msg == (int)m_RWM_ForciblyShutdown)
            {
                DebugWriter.WriteLog("WndProc(), Rx RWM_FORCIBLY_SHUTDOWN !");

                ni.Visible = false;
                Close();
                return (IntPtr)1;

            }
            else if (msg == (int)m_RWM_ResponseCmdFromFenmeViaMgr)
            {
                DebugWriter.WriteLog("WndProc(), Rx RESPONSE_CMD_FROM_FENMEVIAMGR !");
                ProcessResponseCmdFromFenmeViaMgr(wParam, lParam);

                return (IntPtr)1;
            }

            else if (msg == (int)m_RWM_SignDataFromFenmeViaMgr)
            {
                ProcessSignDataFromFenmeViaMgr(wParam, lParam);

                return (IntPtr)1;
            }

            else if (msg == (int)m_RWM_StartRenderSignDataOnWeldaZa)
            {
                // The sign-data handler posts this message with the canvas UID in wParam.
                int nSignCanvasUID = wParam.ToInt32();
                StartRenderSignData(nSignCanvasUID);

                return (IntPtr)1;

            }

            else if (msg == (int)UDM_REQUEST_FROM_WEBSOCKET)
            {
                ProcessRequestFromWebSocket(wParam, lParam);
                return (IntPtr)1;
            }
            else if (msg == (int)UDM_REQUEST_FROM_WEBSOCKET_AND_NEED_TO_REQUEST_FENMEVIAMGR)
            {
                ProcessRequestFromWebSocketAndRequestFenmeViaMgr(wParam, lParam);
                return (IntPtr)1;
            }
            else if (msg == (int)UDM_REQUEST_FROM_WEBSOCKET_AND_BACK_TO_CONSOLE_WEB_PAGE)
            {
                ProcessRequestFromWebSocketAndBackToConsoleWebPage(wParam, lParam);
                return (IntPtr)1;
            }
            else if (msg == (int)UDM_CHECK_IF_CURRENT_SOCKET_IS_INSIDE_SOCKETLIST)
            {
                // Retry loop: the parked message is replayed only once OnOpen has added its
                // socket. Otherwise the message is re-posted and checked again on a later pass of
                // the message loop.
                if (m_wscSockets.ContainsKey(m_currentSocket.ConnectionInfo.ClientPort))
                {
                    ProcessCurrentClientMessage(m_currentSocket, m_strCurrentMessage);
                }
                else
                {
                    PostMessage(m_MainWndHandle, UDM_CHECK_IF_CURRENT_SOCKET_IS_INSIDE_SOCKETLIST, IntPtr.Zero, IntPtr.Zero);
                }
                return (IntPtr)1;
            }

            return IntPtr.Zero;
        }

        /// <summary>
        /// Returns the stored UILangID if present. Otherwise it maps the current UI culture:
        /// exactly zh-TW gives 1, exactly zh-CN gives 2, anything else gives 3.
        /// </summary>
        private int GetUILangId()
        {
            IniFile ini_gen = new IniFile(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\WeldaZa.ini");
            string strUILangID = ini_gen.Read("UILangID", "Settings");

            if (String.IsNullOrEmpty(strUILangID))
            {
                System.Globalization.CultureInfo ci = System.Globalization.CultureInfo.CurrentUICulture;
                var strLang = ci.Name;

                if (strLang == "zh-TW")
                {//中文繁體    
                    return UILangID_CHT;

                }
                else if (strLang == "zh-CN")
                {//中文簡體
                    return UILangID_CHS;

                }
                else
                {//ENG
                    return UILangID_ENG;
                }
            }

            // A stored value is parsed as an integer and returned as is, so values outside 1 to 3
            // reach the switch and get English.
            return int.Parse(strUILangID);

        }

        private void trayIconMenu_Click(Object Sender, EventArgs e)
        {
            if (Sender == settingServiceMenuItem)
            {

                // The null check prevents a second dialog. The tray icon is hidden while the modal
                // dialog is open and shown again afterwards.
                if (m_SettingWnd == null)
                {
                    ni.Visible = false;

                    m_SettingWnd = new SettingWnd(settingServiceMenuItem.Text);
                    m_SettingWnd.UpdateSettingInfo(m_nUILangId, m_bEnableAutoReboot, m_bEnableErrorLog, m_nWebSocketPortNumber);

                    // ShowDialog blocks until the dialog closes. Only a true result copies the
                    // three settings back and persists them.
                    bool? bResult = m_SettingWnd.ShowDialog();

                    if (bResult == true)
                    {
                        m_bEnableAutoReboot = m_SettingWnd.m_bEnableAutoReboot;
                        m_bEnableErrorLog = m_SettingWnd.m_bEnableErrorLog;
                        m_nWebSocketPortNumber = m_SettingWnd.m_nWebSocketPortNumber;

                        if (m_bEnableErrorLog == true)
                        {
                            DebugWriter.DebugOn();
                        }
                        else
                        {
                            DebugWriter.DebugOff();
                        }

                        // The INI file is written first and then the Run registry entry is
                        // updated. The running server keeps its port, and a new port is read at
                        // the next start.
                        UpdateWeldaZaINIFile(m_bEnableAutoReboot, m_bEnableErrorLog, m_nWebSocketPortNumber);
                        SetAutoLaunchOnStartup(m_bEnableAutoReboot);

                    }

                    m_SettingWnd = null;

                    ni.Visible = true;
                }

            }
            else if (Sender == exitServiceMenuItem)
            {

                // Closes any open settings dialog first, then hides the icon and closes the
                // window, which triggers MainWindow_Closing.
                if (m_SettingWnd != null)
                {
                    m_SettingWnd.ForciblyShutdown();
                    m_SettingWnd = null;
                }

                ni.Visible = false;
                Close();
            }
        }

        private void ni_MouseClick(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            try
            {
                if (e.Button == System.Windows.Forms.MouseButtons.Right)
                {
                    var method = typeof(NotifyIcon)
                          .GetMethod("ShowContextMenu",
                                     System.Reflection.BindingFlags.NonPublic
                                     | System.Reflection.BindingFlags.Instance);
                    method.Invoke(this.ni, null);
                }

            }
            catch (Exception)
            {
            }

        }

        /// <summary>
        /// Writes the three settings as "yes"/"no" strings and a decimal port into the Settings
        /// section. The constructor reads these same keys.
        /// </summary>
        private void UpdateWeldaZaINIFile(bool bAutoReboot, bool bEnableLog, int nPortNumber)
        {
            IniFile ini_gen = new IniFile(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\WeldaZa.ini");

            if (bAutoReboot == true)
            {
                ini_gen.Write("AutoLaunch", "yes", "Settings");
            }
            else
            {
                ini_gen.Write("AutoLaunch", "no", "Settings");
            }

            if (bEnableLog == true)
            {
                ini_gen.Write("ErrorLog", "yes", "Settings");
            }
            else
            {
                ini_gen.Write("ErrorLog", "no", "Settings");
            }


            ini_gen.Write("WebSocket Port", nPortNumber.ToString(), "Settings");
        }


        /// <summary>
        /// Adds or removes a value under the current user's Run key. The stored command is the
        /// launcher executable next to this one, built by replacing "WeldaZa.exe" in this
        /// assembly's path.
        /// </summary>
        private void SetAutoLaunchOnStartup(bool bAutoReboot)
        {
            RegistryKey rk = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true);

            if (bAutoReboot == true)
            {
                string filepath = Assembly.GetExecutingAssembly().Location;
                string strWSDLauncherExeFilePath = string.Empty;

                strWSDLauncherExeFilePath = filepath.Replace("WeldaZa.exe", "WSDLauncher.exe");

                rk.SetValue("SollaNo LD1000 Web SignPad Driver", strWSDLauncherExeFilePath);
            }
            else
            {
                // DeleteValue with false does not throw when the value is already absent, so
                // disabling twice is harmless.
                rk.DeleteValue("SollaNo LD1000 Web SignPad Driver", false);
            }

            rk.Close();

            return;
        }


        /// <summary>
        /// Builds the socket map and starts a Fleck server on the loopback address at the
        /// configured port, wiring per-connection callbacks. A failure is logged and shown in a
        /// message box, and the app keeps running without a server.
        /// </summary>
        private void InitWebSocketServer()
        {
            DebugWriter.WriteLog("InitWebSocketServer() enter...");

            try
            {
                // A ConcurrentDictionary is used because Fleck runs these callbacks on its own
                // threads, while the UI thread reads the same map.
                m_wscSockets = new System.Collections.Concurrent.ConcurrentDictionary<int, IWebSocketConnection>();

                var myUrl = string.Format("ws://127.0.0.1:{0}", m_nWebSocketPortNumber.ToString());
                DebugWriter.WriteLog("InitWebSocketServer(), strWSUrl=" + myUrl);

                // The second argument enables Fleck's dual-stack listening.
                // RestartAfterListenError makes the server listen again after a listener error.
                m_wsServer = new WebSocketServer(myUrl, true);
                m_wsServer.RestartAfterListenError = true;

                // Each new connection gets its own closures, so every callback knows which socket
                // it belongs to.
                m_wsServer.Start(socket =>
                {
                    socket.OnOpen = () => OnClientConnected(socket);
                    socket.OnClose = () => OnClientDisconnected(socket);
                    socket.OnMessage = message => OnClientMessage(socket, message);
                    socket.OnBinary = message => OnClientBinary(socket, message);
                    socket.OnError = error => OnError(socket, error);
                });

                DebugWriter.WriteLog("InitWebSocketServer(), after call m_wsServer.Start()...");

            }
            catch (Exception ee)
            {
                string strErrMsg = ee.Message;
                DebugWriter.WriteLog("InitWebSocketServer(), strErrMsg=" + strErrMsg);
                System.Windows.MessageBox.Show(strErrMsg, ni.Text);

            }

            DebugWriter.WriteLog("InitWebSocketServer() - leave !");
        }

        /// <summary>
        /// Registers the socket under its client port. Through the IDictionary interface, Add
        /// throws if that port is already a key.
        /// </summary>
        private void OnClientConnected(IWebSocketConnection socket)
        {
            m_wscSockets.Add(socket.ConnectionInfo.ClientPort, socket);
        }

        private void OnClientDisconnected(IWebSocketConnection socket)
        {
            if (m_wscSockets.ContainsKey(socket.ConnectionInfo.ClientPort))
            {
                m_wscSockets.Remove(socket.ConnectionInfo.ClientPort);
            }

        }

        /// <summary>
        /// A message from a registered socket is processed at once. One that beats OnOpen is parked
        /// in the shared fields and retried through WndProc.
        /// </summary>
        private void OnClientMessage(IWebSocketConnection socket, String strMessage)
        {
            if (m_wscSockets.ContainsKey(socket.ConnectionInfo.ClientPort))
            {
                ProcessCurrentClientMessage(socket, strMessage);
            }
            else
            {
                m_currentSocket = socket;
                m_strCurrentMessage = strMessage;
                PostMessage(m_MainWndHandle, UDM_CHECK_IF_CURRENT_SOCKET_IS_INSIDE_SOCKETLIST, IntPtr.Zero, IntPtr.Zero);
            }
        }

        private void OnClientBinary(IWebSocketConnection socket, byte[] byteMessage)
        {
        }

        private void OnError(IWebSocketConnection socket, Exception exception)
        {
        }

        /// <summary>
        /// Starts FenmeViaMgr.exe from this assembly's folder. The arguments "Initial &lt;hwnd&gt;
        /// &lt;True|False&gt;" give the helper this window's handle and the logging flag; for
        /// example, the handle 655360 with logging off gives "Initial 655360 False".
        /// </summary>
        private void LauchFenmeViaMgrExe()
        {
            DebugWriter.WriteLog("LauchFenmeViaMgrExe() enter...");

            string strCommand = string.Empty;
            strCommand = string.Format("Initial {0} {1}", m_MainWndHandle.ToString(), m_bEnableErrorLog);

            string filepath = Assembly.GetExecutingAssembly().Location;
            string strFenmeViaMgrExeFilePath = filepath.Substring(0, filepath.LastIndexOf("\\") + 1) + "FenmeViaMgr.exe";
            Process.Start(strFenmeViaMgrExeFilePath, strCommand);

            DebugWriter.WriteLog("LauchFenmeViaMgrExe(), filepath=" + strFenmeViaMgrExeFilePath + ", strCommand=" + strCommand);

            DebugWriter.WriteLog("LauchFenmeViaMgrExe() - leave !");
        }

        /// <summary>
        /// Unpacks a helper reply. For example, lParam 0x00090000 gives response id 9
        /// (GET_SIGNPAD_ID) and error 0, and a low word of 0xFFFB gives error -5.
        /// </summary>
        private void ProcessResponseCmdFromFenmeViaMgr(System.IntPtr wParam, System.IntPtr lParam)
        {
            int nLParam = lParam.ToInt32();
            short sResponseCmdID = (short)(nLParam >> 16);
            short sErrorID = (short)(nLParam & 0xFFFF);

            string strComplexErrorCmdResults = string.Format("sResponseCmdID={0}, sErrorID={1}", sResponseCmdID, sErrorID);
            DebugWriter.WriteLog("ProcessResponseCmdFromFenmeViaMgr() enter, " + strComplexErrorCmdResults);

            if (sResponseCmdID == RESPONSE_CMD_ID_INITIAL_DEVICE)
            {
                // The helper's window handle arrives in wParam with the first response. All later
                // requests are posted to it.
                m_FenmeViaMgrMainWndHandle = wParam;
                m_bSignPadConnected = (sErrorID == ERRID_NO_ERROR);

                // The reply goes to the client that sent the last forwarded command. The
                // null-conditional Send skips it if that client has disconnected.
                m_wscSockets.TryGetValue(m_nLastWSClientPort, out var socket);
                FenmeViaEvent evt = new FenmeViaEvent();
                evt.Command = m_nLastCommandID;

                if (m_bSignPadConnected == true)
                {
                    evt.Result = "Success";
                }
                else
                {
                    evt.Result = "Failed";
                }

                string strJsonString = JsonConvert.SerializeObject(evt);
                socket?.Send(strJsonString);

                DebugWriter.WriteLog("ProcessResponseCmdFromFenmeViaMgr(), Rx RESPONSE_CMD_ID_INITIAL_DEVICE, m_bSignPadConnected=" + m_bSignPadConnected.ToString());

            }
            else if (sResponseCmdID == RESPONSE_CMD_ID_DEVICE_PRESSURE_INFO)
            {
                // wParam carries the pad's maximum pressure. It becomes the divisor for
                // pressure-based widths.
                m_nSignPadMaxPressure = wParam.ToInt32();
                DebugWriter.WriteLog("ProcessResponseCmdFromFenmeViaMgr(), Rx RESPONSE_CMD_ID_DEVICE_PRESSURE_INFO, m_nSignPadMaxPressure=" + m_nSignPadMaxPressure.ToString());

            }
            else if (sResponseCmdID == RESPONSE_CMD_ID_LANLEROF_DEVICE_CONNECTED)
            {
                m_bLANLEROF_DeviceConnected = true;
                DebugWriter.WriteLog("ProcessResponseCmdFromFenmeViaMgr(), Rx RESPONSE_CMD_ID_LANLEROF_DEVICE_CONNECTED, m_bLANLEROF_DeviceConnected=" + m_bLANLEROF_DeviceConnected.ToString());

            }
            else if (sResponseCmdID == RESPONSE_CMD_ID_NAVIGATE)
            {
                DebugWriter.WriteLog("ProcessResponseCmdFromFenmeViaMgr(), Rx RESPONSE_CMD_ID_NAVIGATE");

                // NAVIGATE and SAVEASPDF replies are sent only if the requesting socket is still
                // connected, and they report Success or Failed from the error id.
                if (m_wscSockets.TryGetValue(m_nLastWSClientPort, out var socket))
                {
                    FenmeViaEvent fenmeViaEvent = new FenmeViaEvent();
                    fenmeViaEvent.Command = m_nLastCommandID; //Priorty to Console.log
                    fenmeViaEvent.Data = m_nPushWebPageType.ToString();

                    if (sErrorID == ERRID_NO_ERROR)
                    {
                        fenmeViaEvent.Result = "Success";
                    }
                    else
                    {
                        fenmeViaEvent.Result = "Failed";
                    }

                    DebugWriter.WriteLog("ProcessResponseCmdFromFenmeViaMgr(), Rx RESPONSE_CMD_ID_NAVIGATE, fenmeViaEvent.Result=" + fenmeViaEvent.Result);

                    string strJsonString = JsonConvert.SerializeObject(fenmeViaEvent);
                    socket.Send(strJsonString);

                }


            }
            else if (sResponseCmdID == RESPONSE_CMD_ID_SAVEASPDF)
            {
                //Send something to web ...
                DebugWriter.WriteLog("ProcessResponseCmdFromFenmeViaMgr(), Rx RESPONSE_CMD_ID_SAVEASPDF");

                if (m_wscSockets.TryGetValue(m_nLastWSClientPort, out var socket))
                {
                    FenmeViaEvent fenmeViaEvent = new FenmeViaEvent();
                    fenmeViaEvent.Command = m_nLastCommandID; //Priorty to Console.log
                    fenmeViaEvent.Data = m_nPushWebPageType.ToString();


                    if (sErrorID == ERRID_NO_ERROR)
                    {
                        fenmeViaEvent.Result = "Success";
                    }
                    else
                    {
                        fenmeViaEvent.Result = "Failed";
                    }

                    DebugWriter.WriteLog("ProcessResponseCmdFromFenmeViaMgr(), Rx RESPONSE_CMD_ID_SAVEASPDF, fenmeViaEvent.Result=" + fenmeViaEvent.Result);
                    string strJsonString = JsonConvert.SerializeObject(fenmeViaEvent);
                    socket.Send(strJsonString);

                }

            }
            else if (sResponseCmdID == RESPONSE_CMD_ID_SHUTDOWN)
            {
                DebugWriter.WriteLog("ProcessResponseCmdFromFenmeViaMgr(), Rx RESPONSE_CMD_ID_SHUTDOWN");

                // After the helper shuts down, its response mapping is released, and the handle is
                // cleared so MainWindow_Closing does not post to a window that is gone.
                if (m_MMVAccessor_ResponseCmdResults != null)
                {
                    m_MMVAccessor_ResponseCmdResults.Dispose();
                    m_MMVAccessor_ResponseCmdResults = null;
                }
                if (m_MMF_ResponseCmdResults != null)
                {
                    m_MMF_ResponseCmdResults.Dispose();
                    m_MMF_ResponseCmdResults = null;
                }

                m_FenmeViaMgrMainWndHandle = System.IntPtr.Zero;

            }
            else if (sResponseCmdID == RESPONSE_CMD_ID_GET_SIGNPAD_ID)
            {
                //Send something to web ...
                DebugWriter.WriteLog("ProcessResponseCmdFromFenmeViaMgr(), Rx RESPONSE_CMD_ID_GET_SIGNPAD_ID");

                if (m_wscSockets.TryGetValue(m_nLastWSClientPort, out var socket))
                {
                    FenmeViaEvent fenmeViaEvent = new FenmeViaEvent();
                    fenmeViaEvent.Command = m_nLastCommandID; //Priorty to Console.log

                    if (sErrorID == ERRID_NO_ERROR)
                    {
                        // On success the helper has put JSON in the response memory-mapped file,
                        // and strResult1 holds the pad id returned as Data.
                        string strResponseCmdResults = MMFReadResponseCmdResults();
                        FenmeViaMgr_ResponseResults fenmeViaMgrResponseResults = JsonConvert.DeserializeObject<FenmeViaMgr_ResponseResults>(strResponseCmdResults);
                        string strSignPadID = fenmeViaMgrResponseResults.strResult1;
                        fenmeViaEvent.Result = "Success";
                        fenmeViaEvent.Data = strSignPadID;

                        DebugWriter.WriteLog("ProcessResponseCmdFromFenmeViaMgr(), Rx RESPONSE_CMD_ID_GET_SIGNPAD_ID, strSignPadID=" + strSignPadID);
                    }
                    else
                    {
                        fenmeViaEvent.Result = "Failed";
                    }

                    DebugWriter.WriteLog("ProcessResponseCmdFromFenmeViaMgr(), Rx RESPONSE_CMD_ID_GET_SIGNPAD_ID, fenmeViaEvent.Result=" + fenmeViaEvent.Result);
                    string strJsonString = JsonConvert.SerializeObject(fenmeViaEvent);
                    socket.Send(strJsonString);
                }

            }
            else if (sResponseCmdID == RESPONSE_CMD_ID_UPDATE_SIGN_CANVAS_RECT)
            {
                DebugWriter.WriteLog("ProcessResponseCmdFromFenmeViaMgr(), Rx RESPONSE_CMD_ID_UPDATE_SIGN_CANVAS_RECT");
            }
            else if (sResponseCmdID == RESPONSE_CMD_ID_HIDE_WEB_PAGE)
            {
                DebugWriter.WriteLog("ProcessResponseCmdFromFenmeViaMgr(), Rx RESPONSE_CMD_ID_HIDE_WEB_PAGE");
            }
            else if (sResponseCmdID == RESPONSE_CMD_ID_ENABLE_MOUSE)
            {
                DebugWriter.WriteLog("ProcessResponseCmdFromFenmeViaMgr(), Rx RESPONSE_CMD_ID_ENABLE_MOUSE");
            }

            else if (sResponseCmdID == RESPONSE_CMD_ID_CLEAR_SIGN_CANVAS_OBJ_DATA)
            {
                DebugWriter.WriteLog("ProcessResponseCmdFromFenmeViaMgr(), Rx RESPONSE_CMD_ID_CLEAR_SIGN_CANVAS_OBJ_DATA");
            }

            else if (sResponseCmdID == RESPONSE_CMD_ID_GET_FP_IMAGE)
            {
                DebugWriter.WriteLog("ProcessResponseCmdFromFenmeViaMgr(), Rx RESPONSE_CMD_ID_GET_FP_IMAGE");

                // The fingerprint image is used only when the current canvas has a positive
                // rectangle, the same rule that chooses the signing page's port.
                if (m_currentUpdateSignCanvasInfo != null)
                {
                    Point ifPosition = m_currentUpdateSignCanvasInfo.Data.LeftTopPosition;
                    int nFingerprintLeftX = (int)ifPosition.X;
                    int nFingerprintLeftY = (int)ifPosition.Y;
                    int nFingerprintWidth = m_currentUpdateSignCanvasInfo.Data.Width;
                    int nFingerprintHeight = m_currentUpdateSignCanvasInfo.Data.Height;
                    if (nFingerprintLeftX > 0 && nFingerprintLeftY > 0 && nFingerprintWidth > 0 && nFingerprintHeight > 0)
                    {
                        if (sErrorID == ERRID_NO_ERROR)
                        {

                            // The previous temporary image is deleted before the new path replaces
                            // it.
                            if (File.Exists(m_strFPRedImageFilePath))
                            {//刪除暫存檔
                                File.Delete(m_strFPRedImageFilePath);
                            }

                            string strResponseCmdResults = MMFReadResponseCmdResults();
                            FenmeViaMgr_ResponseResults fenmeViaMgrResponseResults = JsonConvert.DeserializeObject<FenmeViaMgr_ResponseResults>(strResponseCmdResults);

                            m_strFPRedImageFilePath = fenmeViaMgrResponseResults.strResult1;
                            ProcessCurrentFPImageAndSignData(m_strFPRedImageFilePath);
                        }
                    }

                }

            }


            DebugWriter.WriteLog("ProcessResponseCmdFromFenmeViaMgr() - leave !");
        }

        /// <summary>
        /// Writes strData into the shared request file, which is created on first use. The layout
        /// is a ushort byte count at offset 0 followed by UTF-8 bytes at offset 2; for example,
        /// "abc" writes 3 and then 0x61 0x62 0x63.
        /// </summary>
        private void MMFWriteRequestCmdParameters(string strData)
        {
            if (m_MMF_RequestCmdParameters == null)
            {
                // CreateNew throws if a mapping with this name already exists, so the file is
                // created once and reused for the life of the window.
                m_MMF_RequestCmdParameters = MemoryMappedFile.CreateNew("FenmeViaMgr_RequestCmdParameters", MMF_REQUEST_CMD_PARAMETERS_MAX_SIZE);
            }

            if (m_MMVAccessor_RequestCmdParameters == null)
            {
                m_MMVAccessor_RequestCmdParameters = m_MMF_RequestCmdParameters.CreateViewAccessor();
            }

            if (m_MMF_RequestCmdParameters != null && m_MMVAccessor_RequestCmdParameters != null)
            {
                byte[] requestCmdParametersBuffer = System.Text.Encoding.UTF8.GetBytes(strData);
                m_MMVAccessor_RequestCmdParameters.Write(0, (ushort)requestCmdParametersBuffer.Length);
                m_MMVAccessor_RequestCmdParameters.WriteArray(0 + 2, requestCmdParametersBuffer, 0, requestCmdParametersBuffer.Length);
            }

            return;
        }

        /// <summary>
        /// Reads the helper's reply using the same layout: a ushort length at offset 0, then that
        /// many UTF-8 bytes from offset 2. OpenExisting throws if the helper has not created the
        /// mapping.
        /// </summary>
        private string MMFReadResponseCmdResults()
        {
            if (m_MMF_ResponseCmdResults == null)
            {
                m_MMF_ResponseCmdResults = MemoryMappedFile.OpenExisting("FenmeViaMgr_ResponseCmdResults");
            }

            if (m_MMVAccessor_ResponseCmdResults == null)
            {
                m_MMVAccessor_ResponseCmdResults = m_MMF_ResponseCmdResults.CreateViewAccessor();
            }

            String strResponseCmdResults = "";
            if (m_MMF_ResponseCmdResults != null && m_MMVAccessor_ResponseCmdResults != null)
            {
                UInt16 byteUsedLength = m_MMVAccessor_ResponseCmdResults.ReadUInt16(0);

                byte[] ResponseCmdResultsBuffer = new byte[byteUsedLength];
                m_MMVAccessor_ResponseCmdResults.ReadArray(0 + 2, ResponseCmdResultsBuffer, 0, ResponseCmdResultsBuffer.Length);

                strResponseCmdResults = System.Text.Encoding.UTF8.GetString(ResponseCmdResultsBuffer);
            }
            return strResponseCmdResults;
        }


        /// <summary>
        /// Runs on the UI thread for commands answered locally. wParam is the client port and
        /// lParam the command id. Paths and margins were stored earlier by
        /// ProcessCurrentClientMessage.
        /// </summary>
        private void ProcessRequestFromWebSocket(IntPtr wParam, IntPtr lParam)
        {
            int nPort = wParam.ToInt32();
            int nCmdID = lParam.ToInt32();

            int nCount = m_wscSockets.Count;
            DebugWriter.WriteLog(string.Format("ProcessRequestFromWebSocket() enter, Port={0}, CMDID={1}, nCount={2}",
                                               nPort, nCmdID, nCount));


            if (nCount == 0)
            {
                System.Windows.MessageBox.Show("ProcessRequestFromWebSocket() - leave due to nCount == 0 !!!");
                DebugWriter.WriteLog("ProcessRequestFromWebSocket() - leave due to nCount == 0 !!!");
                return;
            }
            // If the sender has disconnected there is no one to answer, so the command is dropped
            // without doing any work.
            if (!m_wscSockets.TryGetValue(nPort, out var socket))
            {
                return;
            }

            FenmeViaEvent fenmeViaEvent = new FenmeViaEvent();
            // Every reply echoes the command id so the page can match it to its request.
            fenmeViaEvent.Command = nCmdID; //Priorty to Console.log

            switch (nCmdID)
            {
                case (int)WSCMDIDList.WSCMD_GET_VERSION:
                    fenmeViaEvent.Data = m_strFenmeViaDriverVersion;
                    fenmeViaEvent.Result = "Success";

                    break;

                case (int)WSCMDIDList.WSCMD_SAVE_SIGN_CANVAS_IMAGE:
                    // Saves the rendered ink and fingerprint as a PNG at the stored path, using
                    // the stored margins. A false return becomes Failed.
                    if (SaveSignCanvasImage(m_strOutputSignCanvasImageFilePath, m_nCropImageHorizontalMargin, m_nCropImageVerticalMargin) == true)
                    {
                        fenmeViaEvent.Result = "Success";
                    }
                    else
                    {
                        fenmeViaEvent.Result = "Failed";
                    }

                    break;

                // Reading or deleting a file may throw (missing file, bad path, access denied).
                // Any exception becomes a Failed reply instead of ending the handler.
                case (int)WSCMDIDList.WSCMD_GetBase64DataFromFilePath:
                    try
                    {
                        fenmeViaEvent.Data = GetBase64DataFromFilePath(m_strInputFilePathToGetBase64Data);
                        fenmeViaEvent.Result = "Success";
                    }
                    catch (Exception)
                    {
                        fenmeViaEvent.Result = "Failed";
                    }
                    break;

                case (int)WSCMDIDList.WSCMD_DeleteLocalFile:
                    try
                    {
                        DeleteLocalFile(m_strToBeDeletedLocalFilePath);
                        fenmeViaEvent.Result = "Success";
                    }
                    catch (Exception)
                    {
                        fenmeViaEvent.Result = "Failed";
                    }
                    break;

                // Any other id still gets a reply carrying only the Command field.
                default:
                    break;

            }

            string strJsonString = JsonConvert.SerializeObject(fenmeViaEvent);
            socket.Send(strJsonString);

            DebugWriter.WriteLog("ProcessRequestFromWebSocket() - leave !");
        }

        /// <summary>
        /// Runs on the UI thread for commands that need the helper. The port and command are stored
        /// first, so the helper's later response can find the socket.
        /// </summary>
        private void ProcessRequestFromWebSocketAndRequestFenmeViaMgr(IntPtr wParam, IntPtr lParam)
        {
            m_nLastWSClientPort = wParam.ToInt32();
            m_nLastCommandID = lParam.ToInt32(); //Priorty to Console.log

            switch (m_nLastCommandID)
            {
                case (int)WSCMDIDList.WSCMD_INITIAL:
                    // Each WSCMD_INITIAL starts a new helper process. The client's reply is sent
                    // only when the helper posts INITIAL_DEVICE back.
                    LauchFenmeViaMgrExe();
                    break;

                case (int)WSCMDIDList.WSCMD_GET_SIGNPAD_ID:
                    PostMessage(m_FenmeViaMgrMainWndHandle, m_RWM_RequestCmdToFenmeViaMgr, (IntPtr)REQUEST_CMD_ID_GET_SIGNPAD_ID, IntPtr.Zero);
                    break;

                case (int)WSCMDIDList.WSCMD_PUSH_WEBPAGE_TO_SIGNPAD:
                    // A new page starts with empty crop bounds. The URL goes into the request file
                    // before the post, so the helper finds it when it handles the message.
                    ResetCropSignAndFPImageRectInfo();

                    string strPushWebPageToSignPadInfo = JsonConvert.SerializeObject(new FenmeViaMgr_RequestParameters()
                    {
                        nCmdID = REQUEST_CMD_ID_NAVIGATE,
                        strParameter1 = m_strURL
                    });

                    MMFWriteRequestCmdParameters(strPushWebPageToSignPadInfo);
                    PostMessage(m_FenmeViaMgrMainWndHandle, m_RWM_RequestCmdToFenmeViaMgr, (IntPtr)REQUEST_CMD_ID_NAVIGATE, IntPtr.Zero);
                    break;

                case (int)WSCMDIDList.WSCMD_UNINITIAL:
                    PostMessage(m_FenmeViaMgrMainWndHandle, m_RWM_RequestCmdToFenmeViaMgr, (IntPtr)REQUEST_CMD_ID_SHUTDOWN, IntPtr.Zero);
                    break;

                case (int)WSCMDIDList.WSCMD_ENABLE_MOUSE:
                    // The mouse flag travels in lParam as 0 or 1, with no memory-mapped file.
                    PostMessage(m_FenmeViaMgrMainWndHandle, m_RWM_RequestCmdToFenmeViaMgr, (IntPtr)REQUEST_CMD_ID_ENABLE_MOUSE, (IntPtr)Convert.ToInt32(m_bEnableMouse));
                    break;

                case (int)WSCMDIDList.WSCMD_UPDATE_SIGN_CANVAS_INFO:

                    // Uses the canvas description stored by ProcessCurrentClientMessage. The UID
                    // identifies the entry in m_SignCanvasObjList.
                    int nSignCanvasUID = m_currentUpdateSignCanvasInfo.Data.ID;

                    int nPenWidthLevel = Math.Max(MIN_PEN_WIDTH_LEVEL, Math.Min(MAX_PEN_WIDTH_LEVEL, m_currentUpdateSignCanvasInfo.Data.PenWidthLevel));
                    int nPenStyle = Math.Max(MIN_PEN_STYLE, Math.Min(MAX_PEN_STYLE, m_currentUpdateSignCanvasInfo.Data.PenStyle));

                    Point ifPosition = m_currentUpdateSignCanvasInfo.Data.LeftTopPosition;
                    int nLANLEROFLeftX = (int)ifPosition.X;
                    int nLANLEROFLeftY = (int)ifPosition.Y;
                    int nLANLEROFWidth = m_currentUpdateSignCanvasInfo.Data.Width;
                    int nLANLEROFHeight = m_currentUpdateSignCanvasInfo.Data.Height;

                    // Coordinates are converted to physical pixels only when all four values are
                    // positive. For example, a left of 300 with a ratio of 1.25 becomes 240.
                    // Otherwise the raw values pass through unchanged.
                    if (nLANLEROFLeftX > 0 && nLANLEROFLeftY > 0 && nLANLEROFWidth > 0 && nLANLEROFHeight > 0)
                    {
                        //Transfer to physical pixels
                        nLANLEROFLeftX = (int)(nLANLEROFLeftX / Util.dpiXRatio);
                        nLANLEROFLeftY = (int)(nLANLEROFLeftY / Util.dpiYRatio);
                        nLANLEROFWidth = (int)(nLANLEROFWidth / Util.dpiXRatio);
                        nLANLEROFHeight = (int)(nLANLEROFHeight / Util.dpiYRatio);
                    }

                    string strUpdateSignCanvasRect = JsonConvert.SerializeObject(new FenmeViaMgr_RequestParameters()
                    {
                        nCmdID = REQUEST_CMD_ID_UPDATE_SIGN_CANVAS_RECT,
                        nSignCanvasRectLeft = nLANLEROFLeftX,
                        nSignCanvasRectTop = nLANLEROFLeftY,
                        nSignCanvasRectWidth = nLANLEROFWidth,
                        nSignCanvasRectHeight = nLANLEROFHeight
                    });

                    // Updates the entry if the UID is already known, or adds a new one. An update
                    // keeps the existing ink list and render index, so strokes drawn so far
                    // survive a resize.
                    int nFindIndex = GetIndexInSignCanvasObjList(nSignCanvasUID);

                    if (nFindIndex >= 0)
                    {
                        _SignCanvasObj signCanvasObj = m_SignCanvasObjList[nFindIndex];
                        signCanvasObj.nUID = nSignCanvasUID;
                        // 0xFF000000 is opaque black in ARGB order, which the renderers split into
                        // bytes.
                        signCanvasObj.nPenColor = 0xFF000000;
                        signCanvasObj.nPenWidthLevel = nPenWidthLevel;
                        signCanvasObj.nPenStyle = nPenStyle;
                        signCanvasObj.signCanvasRect.nLeft = nLANLEROFLeftX;
                        signCanvasObj.signCanvasRect.nTop = nLANLEROFLeftY;
                        signCanvasObj.signCanvasRect.nWidth = nLANLEROFWidth;
                        signCanvasObj.signCanvasRect.nHeight = nLANLEROFHeight;

                        m_SignCanvasObjList[nFindIndex] = signCanvasObj;
                    }
                    else
                    {
                        _SignCanvasObj signCanvasObj = new _SignCanvasObj();
                        signCanvasObj.nUID = nSignCanvasUID;
                        signCanvasObj.nPenColor = 0xFF000000;
                        signCanvasObj.nPenWidthLevel = nPenWidthLevel;
                        signCanvasObj.nPenStyle = nPenStyle;
                        signCanvasObj.signCanvasRect.nLeft = nLANLEROFLeftX;
                        signCanvasObj.signCanvasRect.nTop = nLANLEROFLeftY;
                        signCanvasObj.signCanvasRect.nWidth = nLANLEROFWidth;
                        signCanvasObj.signCanvasRect.nHeight = nLANLEROFHeight;
                        // A new canvas starts rendering from sample 0. Its ink list stays null
                        // until the first sample arrives.
                        signCanvasObj.nLastRenderSignDataIndex = 0;

                        m_SignCanvasObjList.Add(signCanvasObj);
                    }

                    // Parameters are written before the post, and the UID also travels in lParam.
                    MMFWriteRequestCmdParameters(strUpdateSignCanvasRect);
                    PostMessage(m_FenmeViaMgrMainWndHandle, m_RWM_RequestCmdToFenmeViaMgr, (IntPtr)REQUEST_CMD_ID_UPDATE_SIGN_CANVAS_RECT, (IntPtr)nSignCanvasUID);
                    break;

                case (int)WSCMDIDList.WSCMD_CLEAR_SIGN_CANVAS_DATA:

                    // Clearing removes the temporary fingerprint image, resets both crop
                    // rectangles, tells the helper, and empties each canvas's ink list while
                    // keeping the canvases and their rectangles.
                    if (File.Exists(m_strFPRedImageFilePath))
                    {//刪除暫存檔
                        File.Delete(m_strFPRedImageFilePath);
                        m_strFPRedImageFilePath = string.Empty;
                    }

                    ResetCropSignAndFPImageRectInfo();

                    PostMessage(m_FenmeViaMgrMainWndHandle, m_RWM_RequestCmdToFenmeViaMgr, (IntPtr)REQUEST_CMD_ID_CLEAR_SIGN_CANVAS_OBJ_DATA, IntPtr.Zero);
                    ClearSignCanvasObjData(true);
                    break;

                case (int)WSCMDIDList.WSCMD_SAVE_WEBPAGE_AS_PDF_FILE:

                    // Sends the output PDF path through the request file, and the helper's
                    // SAVEASPDF response produces the client's reply.
                    string strSavePDFActionInfo = JsonConvert.SerializeObject(new FenmeViaMgr_RequestParameters()
                    {
                        nCmdID = REQUEST_CMD_ID_SAVEASPDF,
                        strParameter1 = m_strOutputSignPDFFilePath
                    });

                    MMFWriteRequestCmdParameters(strSavePDFActionInfo);
                    PostMessage(m_FenmeViaMgrMainWndHandle, m_RWM_RequestCmdToFenmeViaMgr, (IntPtr)REQUEST_CMD_ID_SAVEASPDF, IntPtr.Zero);
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Sends an ExitWebPage notice to the console page whose port arrives in wParam. Command is
        /// set to WSCMD_PUSH_WEBPAGE_TO_SIGNPAD, so the console sees it as the end of the page it
        /// pushed.
        /// </summary>
        private void ProcessRequestFromWebSocketAndBackToConsoleWebPage(IntPtr wParam, IntPtr lParam)
        {
            int nPort = wParam.ToInt32();
            int nCmdID = lParam.ToInt32();

            if (m_wscSockets.Count == 0)
            {
                return;
            }

            if (!m_wscSockets.TryGetValue(nPort, out var socket))
            {
                return;
            }

            FenmeViaEvent fenmeViaEvent = new FenmeViaEvent();
            fenmeViaEvent.Command = (int)WSCMDIDList.WSCMD_PUSH_WEBPAGE_TO_SIGNPAD;
            switch (nCmdID)
            {
                // For a finished signature, Data is the page type, Data2 the PDF path and Data3
                // the HTML path, all taken from the sign-completed message.
                case (int)WSCMDIDList.WSCMD_SIGN_COMPLETED:
                    fenmeViaEvent.Result = "ExitWebPage";
                    fenmeViaEvent.Data = m_nPushWebPageType.ToString();
                    fenmeViaEvent.Data2 = m_strOutputSignPDFFilePath;
                    fenmeViaEvent.Data3 = m_strOutputSignHTMLFilePath;
                    break;

                // For a finished review, Data2 carries the score parsed from the review page's
                // message.
                case (int)WSCMDIDList.WSCMD_SERVICE_REVIEWS_COMPLETED:
                    fenmeViaEvent.Result = "ExitWebPage";
                    fenmeViaEvent.Data = m_nPushWebPageType.ToString();
                    fenmeViaEvent.Data2 = m_nServiceReviewScore.ToString();
                    break;

                default:
                    break;
            }

            string strJsonString = JsonConvert.SerializeObject(fenmeViaEvent);
            socket.Send(strJsonString);

        }

        /// <summary>
        /// Parses one client message, saves what later steps need in fields, and then either
        /// replies with an error at once or posts one of three UDM messages. It can run on a Fleck
        /// thread, or on the UI thread when replayed by the retry loop.
        /// </summary>
        private void ProcessCurrentClientMessage(IWebSocketConnection socket, string strMessage)
        {
            string clientConnectedIPPort = socket.ConnectionInfo.ClientIpAddress + ":" + socket.ConnectionInfo.ClientPort.ToString();
            int nCommandID = (int)WSCMDIDList.WSCMD_UNKNOWN;
            string strResult = string.Empty;

            bool bNeedToRequestFenmeViaMgr = false;
            bool bNeedToBackToConsoleWebPage = false;

            DebugWriter.WriteLog("ProcessCurrentClientMessage() enter, clientConnectedIPPort=" + clientConnectedIPPort);
            // Only connections opened on exactly this URL path are served. Any other path gets the
            // INVALID_URL_PATH reply.
            if (socket.ConnectionInfo.Path == "/LANLEROWebSignSDK")
            {
                // Reads the Command field as an int before choosing how to deserialize the rest of
                // the message.
                nCommandID = (int)JObject.Parse(strMessage)["Command"];

                DebugWriter.WriteLog("ProcessCurrentClientMessage(), nCommandID=" + nCommandID.ToString());
                switch (nCommandID)
                {
                    case (int)WSCMDIDList.WSCMD_INITIAL:
                        {
                            DebugWriter.WriteLog("ProcessCurrentClientMessage(), Rx WSCMD_INITIAL...");
                            _RxBasicInfo basicInfo = JsonConvert.DeserializeObject<_RxBasicInfo>(strMessage);

                            // The client that sends WSCMD_INITIAL becomes the console, and
                            // completion notices are later routed to its port.
                            m_nConsoleWebPageClientPort = socket.ConnectionInfo.ClientPort;    //設定主控台的WebSocket Client端口號
                            DebugWriter.WriteLog("ProcessCurrentClientMessage(), m_nConsoleWebPageClientPort=" + m_nConsoleWebPageClientPort.ToString());

                            bNeedToRequestFenmeViaMgr = true;

                            break;
                        }

                    case (int)WSCMDIDList.WSCMD_GET_VERSION:
                        {
                            DebugWriter.WriteLog("ProcessCurrentClientMessage(), Rx WSCMD_GET_VERSION...");
                            _RxBasicInfo basicInfo = JsonConvert.DeserializeObject<_RxBasicInfo>(strMessage);

                            break;
                        }

                    case (int)WSCMDIDList.WSCMD_GET_SIGNPAD_ID:
                        {
                            DebugWriter.WriteLog("ProcessCurrentClientMessage(), Rx WSCMD_GET_SIGNPAD_ID...");
                            _RxBasicInfo basicInfo = JsonConvert.DeserializeObject<_RxBasicInfo>(strMessage);
                            bNeedToRequestFenmeViaMgr = true;

                            break;
                        }

                    case (int)WSCMDIDList.WSCMD_PUSH_WEBPAGE_TO_SIGNPAD:
                        {
                            DebugWriter.WriteLog("ProcessCurrentClientMessage(), Rx WSCMD_PUSH_WEBPAGE_TO_SIGNPAD...");
                            _RxPushWebPageToSignPadInfo pushWebPageToSignPadInfo = JsonConvert.DeserializeObject<_RxPushWebPageToSignPadInfo>(strMessage);
                            // The page type and URL are stored here.
                            // ProcessRequestFromWebSocketAndRequestFenmeViaMgr then writes the URL
                            // into the request file.
                            m_nPushWebPageType = pushWebPageToSignPadInfo.Data.type;
                            m_strURL = pushWebPageToSignPadInfo.Data.url;

                            bNeedToRequestFenmeViaMgr = true;

                            break;
                        }

                    case (int)WSCMDIDList.WSCMD_ENABLE_MOUSE:
                        {
                            DebugWriter.WriteLog("ProcessCurrentClientMessage(), Rx WSCMD_ENABLE_MOUSE...");
                            string strTemp = JsonConvert.DeserializeObject<_RxBasicInfo>(strMessage).Data;
                            // Convert.ToBoolean accepts "true" or "false" in any letter case and
                            // throws on other text.
                            m_bEnableMouse = Convert.ToBoolean(strTemp);

                            bNeedToRequestFenmeViaMgr = true;

                            break;
                        }

                    case (int)WSCMDIDList.WSCMD_SERVICE_REVIEWS_COMPLETED:
                        {
                            DebugWriter.WriteLog("ProcessCurrentClientMessage(), Rx WSCMD_SERVICE_REVIEWS_COMPLETED...");
                            string strTemp = JsonConvert.DeserializeObject<_RxBasicInfo>(strMessage).Data;
                            m_nServiceReviewScore = Convert.ToInt32(strTemp);

                            bNeedToBackToConsoleWebPage = true;
                            break;
                        }

                    case (int)WSCMDIDList.WSCMD_UPDATE_SIGN_CANVAS_INFO:
                        {
                            DebugWriter.WriteLog("ProcessCurrentClientMessage(), Rx WSCMD_UPDATE_SIGN_CANVAS_INFO...");
                            _RxUpdateSignCanvasInfo updateSignCanvasInfo = JsonConvert.DeserializeObject<_RxUpdateSignCanvasInfo>(strMessage);
                            int nSignCanvasUID = updateSignCanvasInfo.Data.ID;
                            int nPenWidthLevel = Math.Max(MIN_PEN_WIDTH_LEVEL, Math.Min(MAX_PEN_WIDTH_LEVEL, updateSignCanvasInfo.Data.PenWidthLevel));
                            int nPenStyle = Math.Max(MIN_PEN_STYLE, Math.Min(MAX_PEN_STYLE, updateSignCanvasInfo.Data.PenStyle));

                            Point ifPosition = updateSignCanvasInfo.Data.LeftTopPosition;
                            int nFPIFLeftX = (int)ifPosition.X;
                            int nFPIFLeftY = (int)ifPosition.Y;
                            int nFPIFWidth = updateSignCanvasInfo.Data.Width;
                            int nFPIFHeight = updateSignCanvasInfo.Data.Height;

                            // The page whose canvas rectangle is fully positive becomes the target
                            // for rendered ink images.
                            if (nFPIFLeftX > 0 && nFPIFLeftY > 0 && nFPIFWidth > 0 && nFPIFHeight > 0)
                            {
                                m_nSignWebPageClientPort = socket.ConnectionInfo.ClientPort;    //設定簽名頁面的WebSocket Client端口號，收集System發送過來的簽名墨跡資料
                            }

                            // Stored for the UI-thread handler, which registers the canvas and
                            // forwards its rectangle, and for later save and fingerprint work.
                            m_currentUpdateSignCanvasInfo = updateSignCanvasInfo;
                            bNeedToRequestFenmeViaMgr = true;
                            break;
                        }

                    case (int)WSCMDIDList.WSCMD_CLEAR_SIGN_CANVAS_DATA:
                        {
                            DebugWriter.WriteLog("ProcessCurrentClientMessage(), Rx WSCMD_CLEAR_SIGN_CANVAS_DATA...");
                            _RxBasicInfo basicInfo = JsonConvert.DeserializeObject<_RxBasicInfo>(strMessage);
                            bNeedToRequestFenmeViaMgr = true;
                            break;
                        }


                    // Saving needs no helper. Only the path and margins are stored, and the work
                    // is done by ProcessRequestFromWebSocket.
                    case (int)WSCMDIDList.WSCMD_SAVE_SIGN_CANVAS_IMAGE:
                        {
                            DebugWriter.WriteLog("ProcessCurrentClientMessage(), Rx WSCMD_SAVE_SIGN_CANVAS_IMAGE...");
                            _RxSaveImageInfo saveImageInfo = JsonConvert.DeserializeObject<_RxSaveImageInfo>(strMessage);
                            string strOutputImageFilePath = saveImageInfo.ImageFilePath;
                            m_strOutputSignCanvasImageFilePath = LocalFileFolder.GetPathInside(Uri.UnescapeDataString(strOutputImageFilePath));
                            m_nCropImageHorizontalMargin = saveImageInfo.CropImageHorizontalMargin;
                            m_nCropImageVerticalMargin = saveImageInfo.CropImageVerticalMargin;

                            break;
                        }


                    case (int)WSCMDIDList.WSCMD_SAVE_WEBPAGE_AS_PDF_FILE:
                        {
                            DebugWriter.WriteLog("ProcessCurrentClientMessage(), Rx WSCMD_SAVE_WEBPAGE_AS_PDF_FILE...");
                            string strOutputFilePath = JsonConvert.DeserializeObject<_RxBasicInfo>(strMessage).Data;
                            m_strOutputSignPDFFilePath = LocalFileFolder.GetPathInside(Uri.UnescapeDataString(strOutputFilePath));

                            bNeedToRequestFenmeViaMgr = true;

                            break;
                        }

                    // The stored PDF and HTML paths are relayed to the console page, not to the
                    // sender.
                    case (int)WSCMDIDList.WSCMD_SIGN_COMPLETED:
                        {
                            DebugWriter.WriteLog("ProcessCurrentClientMessage(), Rx WSCMD_SIGN_COMPLETED...");

                            _RxBasicInfo signCompletedInfo = JsonConvert.DeserializeObject<_RxBasicInfo>(strMessage);
                            m_strOutputSignPDFFilePath = signCompletedInfo.Data;
                            m_strOutputSignHTMLFilePath = signCompletedInfo.Data2;

                            bNeedToBackToConsoleWebPage = true;
                            break;
                        }


                    case (int)WSCMDIDList.WSCMD_GetBase64DataFromFilePath:
                        {
                            DebugWriter.WriteLog("ProcessCurrentClientMessage(), Rx WSCMD_GetBase64DataFromFilePath...");
                            string strTemp = JsonConvert.DeserializeObject<_RxBasicInfo>(strMessage).Data;
                            m_strInputFilePathToGetBase64Data = LocalFileFolder.GetPathInside(Uri.UnescapeDataString(strTemp));
                        }
                        break;

                    case (int)WSCMDIDList.WSCMD_DeleteLocalFile:
                        {
                            DebugWriter.WriteLog("ProcessCurrentClientMessage(), Rx WSCMD_DeleteLocalFile...");
                            string strTemp = JsonConvert.DeserializeObject<_RxBasicInfo>(strMessage).Data;
                            m_strToBeDeletedLocalFilePath = LocalFileFolder.GetPathInside(Uri.UnescapeDataString(strTemp));
                        }
                        break;

                    case (int)WSCMDIDList.WSCMD_UNINITIAL:
                        {
                            DebugWriter.WriteLog("ProcessCurrentClientMessage(), Rx WSCMD_UNINITIAL...");
                            _RxBasicInfo rxBasicInfo = JsonConvert.DeserializeObject<_RxBasicInfo>(strMessage);

                            bNeedToRequestFenmeViaMgr = true;
                            break;
                        }

                    // Unknown command ids are replaced with OUT_OF_COMMAND_RANGE, which is
                    // negative, so the error reply below is sent.
                    default:
                        nCommandID = (int)WSCMDIDList.WSCMD_OUT_OF_COMMAND_RANGE;
                        strResult = "Out Of Command Range !";

                        DebugWriter.WriteLog("ProcessCurrentClientMessage(), Rx WSCMD_OUT_OF_COMMAND_RANGE !!!");
                        break;

                }

            }
            else
            {
                nCommandID = (int)WSCMDIDList.WSCMD_INVALID_URL_PATH;
                strResult = "Invalid URL Path !";

                DebugWriter.WriteLog("ProcessCurrentClientMessage(), Rx WSCMD_INVALID_URL_PATH !!!");
            }

            // Negative ids are answered immediately on this socket. Valid ones are posted: console
            // notices first, then helper requests, and all others go to the local handler.
            if (nCommandID < 0)
            {
                FenmeViaEvent fenmeViaEvent = new FenmeViaEvent();
                fenmeViaEvent.Command = nCommandID;
                fenmeViaEvent.Result = strResult;

                string json = JsonConvert.SerializeObject(fenmeViaEvent);
                socket.Send(json);
            }
            else
            {
                if (bNeedToBackToConsoleWebPage == true)
                {
                    // The console's port, not the sender's, is posted here, so the ExitWebPage
                    // notice reaches the console page.
                    PostMessage(m_MainWndHandle, UDM_REQUEST_FROM_WEBSOCKET_AND_BACK_TO_CONSOLE_WEB_PAGE, (IntPtr)m_nConsoleWebPageClientPort, (IntPtr)nCommandID);
                }
                else if (bNeedToRequestFenmeViaMgr == true)
                {
                    PostMessage(m_MainWndHandle, UDM_REQUEST_FROM_WEBSOCKET_AND_NEED_TO_REQUEST_FENMEVIAMGR, (IntPtr)socket.ConnectionInfo.ClientPort, (IntPtr)nCommandID);
                }
                else
                {
                    PostMessage(m_MainWndHandle, UDM_REQUEST_FROM_WEBSOCKET, (IntPtr)socket.ConnectionInfo.ClientPort, (IntPtr)nCommandID);
                }
            }

            DebugWriter.WriteLog("ProcessCurrentClientMessage() - leave !");
            return;
        }


        /// <summary>
        /// Linear search that returns the index of the first entry with this UID, or -1 if there is
        /// none.
        /// </summary>
        private int GetIndexInSignCanvasObjList(int nUID)
        {
            int nSignCanvasObjIndex = -1;//Not found !

            for (int i = 0; i < m_SignCanvasObjList.Count(); i++)
            {
                if (m_SignCanvasObjList[i].nUID == nUID)
                {
                    nSignCanvasObjIndex = i;
                    break;
                }
            }

            return nSignCanvasObjIndex;
        }

        /// <summary>
        /// Canvas rectangle in physical pixels, relative to the pad screen. Renderers subtract its
        /// left and top from the mapped pen positions.
        /// </summary>
        public struct SignCanvasRect
        {
            public int nLeft;
            public int nTop;
            public int nWidth;
            public int nHeight;
        }

        /// <summary>
        /// One pad sample: raw pad coordinates, pressure, and pen state 1, 2 or 3.
        /// </summary>
        public struct _SignInkData
        {
            public int nX;
            public int nY;
            public int nPressure;
            public int nState;
        }

        /// <summary>
        /// Per-canvas pen settings and ink. nLastRawX, nLastRawY and nLastPressure carry the
        /// previous sample between draws. nLastRenderSignDataIndex is where the next incremental
        /// render starts.
        /// </summary>
        public struct _SignCanvasObj
        {
            public int nUID;
            public int nPenWidthLevel;
            public int nPenStyle;
            public uint nPenColor;

            public int nLastRawX;
            public int nLastRawY;
            public int nLastPressure;
            public int nLastRenderSignDataIndex;
            public List<_SignInkData> signDataList;
            public SignCanvasRect signCanvasRect;
        }


        /// <summary>
        /// Seeks to the start before reading, so it also works on a stream just written by an
        /// encoder. The whole length is read in one call and returned as Base64.
        /// </summary>
        public string ConvertToBase64(System.IO.Stream stream)
        {
            byte[] bytes = new byte[stream.Length];
            stream.Seek(0, System.IO.SeekOrigin.Begin);
            stream.Read(bytes, 0, (int)stream.Length);
            string dataImage = Convert.ToBase64String(bytes);
            return dataImage;
        }

        /// <summary>
        /// Unpacks one ink sample. For example, wParam 0x0C8001F4 gives Y 3200 and X 500. lParam
        /// 0x02020190 has high word 0x0202, which gives canvas UID 2 and state 2 (move), and a low
        /// word giving pressure 400.
        /// </summary>
        private void ProcessSignDataFromFenmeViaMgr(IntPtr wParam, IntPtr lParam)
        {
            int nWParam = wParam.ToInt32();
            int nY = nWParam >> 16;
            int nX = nWParam & 0xFFFF;

            int nLParam = lParam.ToInt32();
            int nHighWord = nLParam >> 16;
            int nSignCanvasUID = nHighWord >> 8;
            byte pen_state = (byte)(nHighWord & 0xFF);
            int pressure = nLParam & 0xFFFF;

            // Samples for a UID that has not been registered by an update-canvas command are
            // dropped.
            int nFindIndex = GetIndexInSignCanvasObjList(nSignCanvasUID);

            if (nFindIndex >= 0)
            {
                _SignCanvasObj signCanvasObj = m_SignCanvasObjList[nFindIndex];

                // The ink list is created when the first sample arrives. After a clear has emptied
                // it, the render index is reset to 0 here, because ClearSignCanvasObjData does not
                // touch the index.
                if (signCanvasObj.signDataList == null)
                {
                    signCanvasObj.signDataList = new List<_SignInkData>();
                    signCanvasObj.nLastRenderSignDataIndex = 0;
                }
                else if (signCanvasObj.signDataList.Count() == 0)
                {
                    signCanvasObj.nLastRenderSignDataIndex = 0;
                }

                _SignInkData sigInkData = new _SignInkData();
                sigInkData.nX = nX;
                sigInkData.nY = nY;
                sigInkData.nPressure = pressure;
                sigInkData.nState = pen_state;

                signCanvasObj.signDataList.Add(sigInkData);
                // The struct copy is written back so the updated render index is kept in the list.
                m_SignCanvasObjList[nFindIndex] = signCanvasObj;

                // A pen-up posts a render request instead of drawing inline, so rendering happens
                // after this message returns.
                if (sigInkData.nState == TELRARIX_LD1000_PENUP)
                {
                    PostMessage(m_MainWndHandle, m_RWM_StartRenderSignDataOnWeldaZa, (IntPtr)nSignCanvasUID, IntPtr.Zero);
                }
            }
        }

        /// <summary>
        /// Draws the segments added since the last render onto a transparent canvas-sized visual,
        /// widens the crop bounds, encodes the result as PNG and sends it to the signing page.
        /// </summary>
        private void StartRenderSignData(int nSignCanvasUID)
        {
            int nFindIndex = GetIndexInSignCanvasObjList(nSignCanvasUID);

            if (nFindIndex < 0)
            {
                return;
            }

            _SignCanvasObj signCanvasObj = m_SignCanvasObjList[nFindIndex];

            int nLANLEROFLeftX = signCanvasObj.signCanvasRect.nLeft;
            int nLANLEROFTopY = signCanvasObj.signCanvasRect.nTop;
            int nLANLEROFWidth = signCanvasObj.signCanvasRect.nWidth;
            int nLANLEROFHeight = signCanvasObj.signCanvasRect.nHeight;
            int nPenWidthLevel = signCanvasObj.nPenWidthLevel;
            int nPenStyle = signCanvasObj.nPenStyle;

            // BitConverter gives bytes in machine order. On a little-endian machine 0xFF000000
            // yields 00 00 00 FF, so index 3 is alpha and index 0 is blue.
            byte[] argb_bytes = BitConverter.GetBytes(signCanvasObj.nPenColor);
            Brush sigPen_brush = new SolidColorBrush(Color.FromArgb(argb_bytes[3], argb_bytes[2], argb_bytes[1], argb_bytes[0]));

            double sigPen_width = 0;

            DrawingVisual dtV = new DrawingVisual();
            RenderOptions.SetBitmapScalingMode(dtV, BitmapScalingMode.HighQuality);

            using (DrawingContext dwC = dtV.RenderOpen())
            {
                // The transparent rectangle makes the content bounds cover at least the whole
                // canvas, so the PNG keeps canvas-relative positions even when only a few strokes
                // exist.
                dwC.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, nLANLEROFWidth, nLANLEROFHeight));

                if (signCanvasObj.signDataList != null)
                {
                    int nTotalSignInkData = signCanvasObj.signDataList.Count();
                    // Starts at the stored index, so the PNG holds only segments added since the
                    // previous render. The start point comes from the nLast values saved by that
                    // render.
                    for (int i = signCanvasObj.nLastRenderSignDataIndex; i < nTotalSignInkData; i++)
                    {
                        _SignInkData oneSignInkData = signCanvasObj.signDataList[i];

                        if (oneSignInkData.nState == TELRARIX_LD1000_PENDOWN)
                        {
                            signCanvasObj.nLastRawX = oneSignInkData.nX;
                            signCanvasObj.nLastRawY = oneSignInkData.nY;
                            signCanvasObj.nLastPressure = oneSignInkData.nPressure;

                        }
                        else if (oneSignInkData.nState == TELRARIX_LD1000_PENMOVE)
                        {
                            // Live widths: a fixed pen is level * 2.5, for example 5 at level 2. A
                            // pressure pen uses the sum of two pressures * 1.5 * level / max; with
                            // max 1000, pressures 500 and 500 and level 2 that is 3.0.
                            if (nPenStyle == PEN_STYLE_FIX)
                            {//線條的寬度固定。
                                sigPen_width = nPenWidthLevel * 2.5;
                            }
                            else
                            {
                                sigPen_width = ((double)(signCanvasObj.nLastPressure + oneSignInkData.nPressure) * 1.5 * (double)nPenWidthLevel) / (double)m_nSignPadMaxPressure;
                            }

                            // Raw pad coordinates are scaled to the screen size and then shifted
                            // to be relative to the canvas. For example, raw x 10846 becomes 640,
                            // and with a canvas left of 240 it becomes 400.
                            double dblLastXInPixel = signCanvasObj.nLastRawX * (double)LD1000_SCREEN_WIDTH / (double)LD1000_PAD_WIDTH;
                            double dblLastYInPixel = signCanvasObj.nLastRawY * (double)LD1000_SCREEN_HEIGHT / (double)LD1000_PAD_HEIGHT;
                            dblLastXInPixel -= nLANLEROFLeftX;
                            dblLastYInPixel -= nLANLEROFTopY;

                            double dblRawXInPixel = (double)oneSignInkData.nX * (double)LD1000_SCREEN_WIDTH / (double)LD1000_PAD_WIDTH;
                            double dblRawYInPixel = (double)oneSignInkData.nY * (double)LD1000_SCREEN_HEIGHT / (double)LD1000_PAD_HEIGHT;
                            dblRawXInPixel -= nLANLEROFLeftX;
                            dblRawYInPixel -= nLANLEROFTopY;

                            Pen sigPen = new Pen(sigPen_brush, sigPen_width);
                            sigPen.StartLineCap = sigPen.EndLineCap = sigPen.DashCap = PenLineCap.Round;
                            sigPen.LineJoin = PenLineJoin.Round;
                            dwC.DrawLine(sigPen, new Point(dblLastXInPixel, dblLastYInPixel), new Point(dblRawXInPixel, dblRawYInPixel));

                            signCanvasObj.nLastRawX = oneSignInkData.nX;
                            signCanvasObj.nLastRawY = oneSignInkData.nY;
                            signCanvasObj.nLastPressure = oneSignInkData.nPressure;

                            //Record the rectangular range containing the signature data
                            if (dblLastXInPixel < m_rcCropSignImage.dblLeft)
                            {
                                m_rcCropSignImage.dblLeft = dblLastXInPixel;
                            }
                            if (dblLastXInPixel > m_rcCropSignImage.dblRight)
                            {
                                m_rcCropSignImage.dblRight = dblLastXInPixel;
                            }
                            if (dblLastYInPixel < m_rcCropSignImage.dblTop)
                            {
                                m_rcCropSignImage.dblTop = dblLastYInPixel;
                            }
                            if (dblLastYInPixel > m_rcCropSignImage.dblBottom)
                            {
                                m_rcCropSignImage.dblBottom = dblLastYInPixel;
                            }

                            // Both ends of each segment widen the crop bounds. A segment from
                            // (10,20) to (50,5) alone gives left 10, right 50, top 5 and bottom
                            // 20.
                            if (dblRawXInPixel < m_rcCropSignImage.dblLeft)
                            {
                                m_rcCropSignImage.dblLeft = dblRawXInPixel;
                            }
                            if (dblRawXInPixel > m_rcCropSignImage.dblRight)
                            {
                                m_rcCropSignImage.dblRight = dblRawXInPixel;
                            }
                            if (dblRawYInPixel < m_rcCropSignImage.dblTop)
                            {
                                m_rcCropSignImage.dblTop = dblRawYInPixel;
                            }
                            if (dblRawYInPixel > m_rcCropSignImage.dblBottom)
                            {
                                m_rcCropSignImage.dblBottom = dblRawYInPixel;
                            }

                        }
                        else if (oneSignInkData.nState == TELRARIX_LD1000_PENUP)
                        {//do nothing
                        }

                    }

                    // The next render resumes at the last sample, which is the pen-up that
                    // triggered this one. It draws nothing, so earlier segments are not redrawn.
                    signCanvasObj.nLastRenderSignDataIndex = nTotalSignInkData - 1;
                    m_SignCanvasObjList[nFindIndex] = signCanvasObj;
                }

            }

            // The bitmap takes the size of the drawn content at 96 DPI, in the Pbgra32 format that
            // PNG encoding accepts.
            Rect rc = dtV.ContentBounds;

            RenderTargetBitmap rtB = new RenderTargetBitmap((int)rc.Width, (int)rc.Height, 96d, 96d, PixelFormats.Pbgra32);
            rtB.Render(dtV);


            // The PNG is encoded in memory and sent to the page as a Base64 string.
            using (var ms = new MemoryStream())
            {
                PngBitmapEncoder pngEnc = new PngBitmapEncoder();
                pngEnc.Frames.Add(BitmapFrame.Create(rtB));
                pngEnc.Save(ms);
                string strPNGBase64Data = ConvertToBase64(ms);
                ResponseSignCanvas(strPNGBase64Data);
            }

            dtV = null;
        }


        /// <summary>
        /// Sends a rendered PNG as an UPDATE_SIGN_CANVAS_INFO reply to the signing page's port. If
        /// that page is gone, nothing is sent.
        /// </summary>
        private void ResponseSignCanvas(string strPNGBase64Data)
        {
            if (!m_wscSockets.TryGetValue(m_nSignWebPageClientPort, out var socket))
            {
                return;
            }
            FenmeViaEvent fenmeViaEvent = new FenmeViaEvent();
            fenmeViaEvent.Command = (int)WSCMDIDList.WSCMD_UPDATE_SIGN_CANVAS_INFO; //Priorty to Console.log
            fenmeViaEvent.Result = "Success";
            fenmeViaEvent.Data = strPNGBase64Data;

            string strJsonString = JsonConvert.SerializeObject(fenmeViaEvent);
            socket.Send(strJsonString);
        }

        /// <summary>
        /// The foreach loop sees struct copies, but signDataList is a reference, so Clear empties
        /// the list stored in the entry. With false, the canvas entries are removed as well.
        /// </summary>
        private void ClearSignCanvasObjData(bool bClearSignDataListOnly)
        {
            foreach (_SignCanvasObj signCanvasObj in m_SignCanvasObjList)
            {
                if (signCanvasObj.signDataList != null)
                {
                    if (signCanvasObj.signDataList.Count() > 0)
                    {
                        signCanvasObj.signDataList.Clear();
                    }
                }
            }

            if (bClearSignDataListOnly == false)
            {
                m_SignCanvasObjList.Clear();
            }

            return;
        }

        /// <summary>
        /// Redraws all ink and any fingerprint, optionally crops around them with margins, and
        /// writes a PNG. Any failure, including an I/O exception, returns false.
        /// </summary>
        private bool SaveSignCanvasImage(string strOutputImageFilePath, int nHorMargin, int nVerMargin)
        {
            if (m_currentUpdateSignCanvasInfo == null)
            {
                return false;
            }

            int nVisualWidth = m_currentUpdateSignCanvasInfo.Data.Width;
            int nVisualHeight = m_currentUpdateSignCanvasInfo.Data.Height;

            // Negative sizes are rejected, while zero passes this check. The sizes come from the
            // stored canvas description.
            if (nVisualWidth < 0 || nVisualHeight < 0)
            {
                return false;
            }

            bool isSuccess = false;

            try
            {
                RenderTargetBitmap rTB = RenderAllSignAndFPData(nVisualWidth, nVisualHeight);

                if (rTB == null)
                {
                    return false;
                }

                //"Real crop" image here :
                CroppedBitmap cb = null;
                // Cropping needs a margin of 0 or more and at least one recorded bounding
                // rectangle. Otherwise the full rendered bitmap is saved.
                if (nHorMargin >= 0 || nVerMargin >= 0)
                {
                    if (m_rcCropSignImage.dblRight >= 0 || m_rcCropSignImage.dblBottom >= 0 ||
                        m_rcCropFPImage.dblRight >= 0 || m_rcCropFPImage.dblBottom >= 0)
                    {
                        int nLeft = 0;
                        int nTop = 0;
                        int nRight = 0;
                        int nBottom = 0;

                        // When both ink and fingerprint exist, the crop covers their union. For
                        // example, ink 40..200 across and fingerprint 151..248 across give a crop
                        // of 40..248.
                        if (m_rcCropSignImage.dblRight > 0 && m_rcCropFPImage.dblRight > 0)
                        {
                            nLeft = (int)Math.Min(m_rcCropSignImage.dblLeft, m_rcCropFPImage.dblLeft);
                            nTop = (int)Math.Min(m_rcCropSignImage.dblTop, m_rcCropFPImage.dblTop);
                            nRight = (int)Math.Max(m_rcCropSignImage.dblRight, m_rcCropFPImage.dblRight);
                            nBottom = (int)Math.Max(m_rcCropSignImage.dblBottom, m_rcCropFPImage.dblBottom);
                        }
                        else if (m_rcCropSignImage.dblRight > 0)
                        {
                            nLeft = (int)m_rcCropSignImage.dblLeft;
                            nTop = (int)m_rcCropSignImage.dblTop;
                            nRight = (int)m_rcCropSignImage.dblRight;
                            nBottom = (int)m_rcCropSignImage.dblBottom;
                        }
                        else
                        {
                            nLeft = (int)m_rcCropFPImage.dblLeft;
                            nTop = (int)m_rcCropFPImage.dblTop;
                            nRight = (int)m_rcCropFPImage.dblRight;
                            nBottom = (int)m_rcCropFPImage.dblBottom;
                        }

                        // Margins below 5 are raised to 5, so even a margin of 0 leaves 5 pixels
                        // around the content.
                        nHorMargin = Math.Max(nHorMargin, 5);
                        nVerMargin = Math.Max(nVerMargin, 5);

                        // Edges are clamped to the visual. With ink at 40,30 to 200,90, margins of
                        // 5 and a 300x120 visual, the crop is 35,25 to 205,95.
                        nLeft = Math.Max(0, nLeft - nHorMargin);
                        nRight = Math.Min(nRight + nHorMargin, nVisualWidth - 1);
                        nTop = Math.Max(0, nTop - nVerMargin);
                        nBottom = Math.Min(nBottom + nVerMargin, nVisualHeight - 1);

                        // Edges are inclusive, so the example crop is 171 pixels wide and 71 high.
                        int nCropWidth = nRight - nLeft + 1;
                        int nCropHeight = nBottom - nTop + 1;

                        Int32Rect recCropRect = new Int32Rect(nLeft, nTop, nCropWidth, nCropHeight);
                        cb = new CroppedBitmap(rTB, recCropRect);
                    }

                }

                // FileMode.Create overwrites an existing file at that path.
                using (FileStream outStream = new FileStream(strOutputImageFilePath, FileMode.Create))
                {
                    PngBitmapEncoder enc = new PngBitmapEncoder();
                    if (cb != null)
                    {
                        enc.Frames.Add(BitmapFrame.Create(cb));
                    }
                    else
                    {
                        enc.Frames.Add(BitmapFrame.Create(rTB));
                    }
                    enc.Save(outStream);

                    isSuccess = true;
                }

            }
            catch (Exception)
            {
            }

            return isSuccess;
        }

        /// <summary>
        /// Reads the whole file and returns it as Base64. Exceptions reach the caller, which turns
        /// them into a Failed reply.
        /// </summary>
        private string GetBase64DataFromFilePath(string strInputFilePath)
        {
            string strBase64Data = string.Empty;

            using (FileStream inStream = new FileStream(strInputFilePath, FileMode.Open, FileAccess.Read))
            {
                strBase64Data = ConvertToBase64(inStream);
            }

            return strBase64Data;
        }

        /// <summary>
        /// Restores the sentinel bounds: left and top 9999, right and bottom -1. After this, no ink
        /// or fingerprint crop counts as recorded.
        /// </summary>
        private void ResetCropSignAndFPImageRectInfo()
        {
            m_rcCropSignImage.dblLeft = 9999;
            m_rcCropSignImage.dblTop = 9999;
            m_rcCropSignImage.dblRight = -1;
            m_rcCropSignImage.dblBottom = -1;

            m_rcCropFPImage.dblLeft = 9999;
            m_rcCropFPImage.dblTop = 9999;
            m_rcCropFPImage.dblRight = -1;
            m_rcCropFPImage.dblBottom = -1;
        }

        /// <summary>
        /// File.Delete does not throw for a missing file in an existing folder, so that case still
        /// replies Success.
        /// </summary>
        private void DeleteLocalFile(string strToBeDeletedLocalFilePath)
        {
            File.Delete(strToBeDeletedLocalFilePath);
        }

        /// <summary>
        /// Redraws the whole ink list, and the fingerprint underneath if its temporary file exists,
        /// onto a transparent visual. It returns null for an unknown UID or a negative canvas size.
        /// Saved widths use factors 2 and 1.25, not the live 2.5 and 1.5.
        /// </summary>
        private RenderTargetBitmap RenderAllSignAndFPData(int nVisualWidth, int nVisualHeight)
        {
            int nSignCanvasUID = m_currentUpdateSignCanvasInfo.Data.ID;
            int nFindIndex = GetIndexInSignCanvasObjList(nSignCanvasUID);

            if (nFindIndex < 0)
            {
                return null;
            }

            _SignCanvasObj signCanvasObj = m_SignCanvasObjList[nFindIndex];

            int nLANLEROFLeftX = signCanvasObj.signCanvasRect.nLeft;
            int nLANLEROFTopY = signCanvasObj.signCanvasRect.nTop;
            int nLANLEROFWidth = signCanvasObj.signCanvasRect.nWidth;
            int nLANLEROFHeight = signCanvasObj.signCanvasRect.nHeight;
            int nPenWidthLevel = signCanvasObj.nPenWidthLevel;
            int nPenStyle = signCanvasObj.nPenStyle;

            if (nLANLEROFWidth < 0 || nLANLEROFHeight < 0)
            {
                return null;
            }

            byte[] argb_bytes = BitConverter.GetBytes(signCanvasObj.nPenColor);
            Brush sigPen_brush = new SolidColorBrush(Color.FromArgb(argb_bytes[3], argb_bytes[2], argb_bytes[1], argb_bytes[0]));

            double sigPen_width = 0;

            //Compute raw X, raw Y
            double dblFPImageHeight = (double)TARGET_RATIO_OF_FPIMAGEHEIGHT_ON_SIGN_CANVAS_HEIGHT * nLANLEROFHeight;
            // For a 400x200 canvas the image is 110 high and 110*256/288 = 97.8 wide, placed at
            // left (400-97.8)/2 = 151.1 and top 45.
            double dblFPImageWidth = dblFPImageHeight * FP_IMAGE_X / FP_IMAGE_Y;

            double dblLeftInFPImage = (nLANLEROFWidth - dblFPImageWidth) / 2;
            double dblTopInFPImage = (nLANLEROFHeight - dblFPImageHeight) / 2;

            Rect rcFPImage = new Rect(dblLeftInFPImage, dblTopInFPImage, dblFPImageWidth, dblFPImageHeight);

            bool bExistFPRedImage = false;
            if (File.Exists(m_strFPRedImageFilePath) == true)
            {
                bExistFPRedImage = true;
            }

            DrawingVisual dtV = new DrawingVisual();
            RenderOptions.SetBitmapScalingMode(dtV, BitmapScalingMode.HighQuality);

            using (DrawingContext dwC = dtV.RenderOpen())
            {
                dwC.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, nLANLEROFWidth, nLANLEROFHeight));

                if (bExistFPRedImage == true)
                {
                    BitmapImage fingerPrintImage = new BitmapImage();
                    fingerPrintImage.BeginInit();
                    // OnLoad reads the whole image at EndInit, so the temporary file is not kept
                    // open and can be deleted later.
                    fingerPrintImage.CacheOption = BitmapCacheOption.OnLoad;
                    fingerPrintImage.UriSource = new Uri(m_strFPRedImageFilePath);
                    fingerPrintImage.EndInit();
                    dwC.DrawImage(fingerPrintImage, rcFPImage);
                }

                if (signCanvasObj.signDataList != null)
                {
                    int nTotalSignInkData = signCanvasObj.signDataList.Count();
                    for (int i = 0; i < nTotalSignInkData; i++)
                    {
                        _SignInkData oneSignInkData = signCanvasObj.signDataList[i];

                        if (oneSignInkData.nState == TELRARIX_LD1000_PENDOWN)
                        {
                            // The nLast updates change only this local copy, so the incremental
                            // render state stored in the list is not disturbed.
                            signCanvasObj.nLastRawX = oneSignInkData.nX;
                            signCanvasObj.nLastRawY = oneSignInkData.nY;
                            signCanvasObj.nLastPressure = oneSignInkData.nPressure;
                        }
                        else if (oneSignInkData.nState == TELRARIX_LD1000_PENMOVE)
                        {
                            if (nPenStyle == PEN_STYLE_FIX)
                            {//線條的寬度固定。
                                sigPen_width = nPenWidthLevel * 2;
                            }
                            else
                            {
                                sigPen_width = ((double)(signCanvasObj.nLastPressure + oneSignInkData.nPressure) * 1.25 * (double)nPenWidthLevel) / (double)m_nSignPadMaxPressure;
                            }

                            double dblLastXInPixel = signCanvasObj.nLastRawX * (double)LD1000_SCREEN_WIDTH / (double)LD1000_PAD_WIDTH;
                            double dblLastYInPixel = signCanvasObj.nLastRawY * (double)LD1000_SCREEN_HEIGHT / (double)LD1000_PAD_HEIGHT;
                            dblLastXInPixel -= nLANLEROFLeftX;
                            dblLastYInPixel -= nLANLEROFTopY;

                            double dblRawXInPixel = (double)oneSignInkData.nX * (double)LD1000_SCREEN_WIDTH / (double)LD1000_PAD_WIDTH;
                            double dblRawYInPixel = (double)oneSignInkData.nY * (double)LD1000_SCREEN_HEIGHT / (double)LD1000_PAD_HEIGHT;
                            dblRawXInPixel -= nLANLEROFLeftX;
                            dblRawYInPixel -= nLANLEROFTopY;

                            Pen sigPen = new Pen(sigPen_brush, sigPen_width);
                            sigPen.StartLineCap = sigPen.EndLineCap = sigPen.DashCap = PenLineCap.Round;
                            sigPen.LineJoin = PenLineJoin.Round;
                            dwC.DrawLine(sigPen, new Point(dblLastXInPixel, dblLastYInPixel), new Point(dblRawXInPixel, dblRawYInPixel));
                            signCanvasObj.nLastRawX = oneSignInkData.nX;
                            signCanvasObj.nLastRawY = oneSignInkData.nY;
                            signCanvasObj.nLastPressure = oneSignInkData.nPressure;

                        }
                        else if (oneSignInkData.nState == TELRARIX_LD1000_PENUP)
                        {//do nothing
                        }
                    }
                }
            }

            // As in the live render, the output size follows the drawn content at 96 DPI.
            Rect rc = dtV.ContentBounds;

            RenderTargetBitmap rtB = new RenderTargetBitmap((int)rc.Width, (int)rc.Height, 96d, 96d, PixelFormats.Pbgra32);
            rtB.Render(dtV);
            dtV = null;

            return rtB;
        }

        /// <summary>
        /// Builds the combined image after a new fingerprint arrives. It records the fingerprint's
        /// crop bounds, draws it on a white canvas with all ink on top, and sends the PNG to the
        /// signing page.
        /// </summary>
        private void ProcessCurrentFPImageAndSignData(string strFPRedImageFilePath)
        {
            int nSignCanvasUID = m_currentUpdateSignCanvasInfo.Data.ID;
            int nFindIndex = GetIndexInSignCanvasObjList(nSignCanvasUID);

            if (nFindIndex < 0)
            {
                return;
            }

            _SignCanvasObj signCanvasObj = m_SignCanvasObjList[nFindIndex];

            int nLANLEROFLeftX = signCanvasObj.signCanvasRect.nLeft;
            int nLANLEROFTopY = signCanvasObj.signCanvasRect.nTop;
            int nLANLEROFWidth = signCanvasObj.signCanvasRect.nWidth;
            int nLANLEROFHeight = signCanvasObj.signCanvasRect.nHeight;
            int nPenWidthLevel = signCanvasObj.nPenWidthLevel;
            int nPenStyle = signCanvasObj.nPenStyle;

            if (nLANLEROFWidth < 0 || nLANLEROFHeight < 0)
            {
                return;
            }

            byte[] argb_bytes = BitConverter.GetBytes(signCanvasObj.nPenColor);
            Brush sigPen_brush = new SolidColorBrush(Color.FromArgb(argb_bytes[3], argb_bytes[2], argb_bytes[1], argb_bytes[0]));

            double sigPen_width = 0;

            //Compute raw X, raw Y
            double dblFPImageHeight = (double)TARGET_RATIO_OF_FPIMAGEHEIGHT_ON_SIGN_CANVAS_HEIGHT * nLANLEROFHeight;
            double dblFPImageWidth = dblFPImageHeight * FP_IMAGE_X / FP_IMAGE_Y;

            double dblLeftInFPImage = (nLANLEROFWidth - dblFPImageWidth) / 2;
            double dblTopInFPImage = (nLANLEROFHeight - dblFPImageHeight) / 2;

            // The crop bounds are inclusive. In the 400x200 example they are left 151.1, top 45,
            // right 247.9 and bottom 154.
            m_rcCropFPImage.dblLeft = dblLeftInFPImage;
            m_rcCropFPImage.dblTop = dblTopInFPImage;
            m_rcCropFPImage.dblRight = dblLeftInFPImage + dblFPImageWidth - 1;
            m_rcCropFPImage.dblBottom = dblTopInFPImage + dblFPImageHeight - 1;

            Rect rcFPImage = new Rect(dblLeftInFPImage, dblTopInFPImage, dblFPImageWidth, dblFPImageHeight);

            DrawingVisual dtV = new DrawingVisual();
            RenderOptions.SetBitmapScalingMode(dtV, BitmapScalingMode.HighQuality);

            using (DrawingContext dwC = dtV.RenderOpen())
            {
                // The white background differs from the transparent one used in the other two
                // renderers, so the image sent here is opaque.
                dwC.DrawRectangle(Brushes.White, null, new Rect(0, 0, nLANLEROFWidth, nLANLEROFHeight));

                BitmapImage fingerPrintImage = new BitmapImage();
                fingerPrintImage.BeginInit();
                fingerPrintImage.CacheOption = BitmapCacheOption.OnLoad;
                fingerPrintImage.UriSource = new Uri(strFPRedImageFilePath);
                fingerPrintImage.EndInit();
                dwC.DrawImage(fingerPrintImage, rcFPImage);

                if (signCanvasObj.signDataList != null)
                {
                    int nTotalSignInkData = signCanvasObj.signDataList.Count();
                    for (int i = 0; i < nTotalSignInkData; i++)
                    {
                        _SignInkData oneSignInkData = signCanvasObj.signDataList[i];

                        if (oneSignInkData.nState == TELRARIX_LD1000_PENDOWN)
                        {
                            signCanvasObj.nLastRawX = oneSignInkData.nX;
                            signCanvasObj.nLastRawY = oneSignInkData.nY;
                            signCanvasObj.nLastPressure = oneSignInkData.nPressure;

                        }
                        else if (oneSignInkData.nState == TELRARIX_LD1000_PENMOVE)
                        {
                            if (nPenStyle == PEN_STYLE_FIX)
                            {//線條的寬度固定。
                                sigPen_width = nPenWidthLevel * 2;
                            }
                            else
                            {
                                sigPen_width = ((double)(signCanvasObj.nLastPressure + oneSignInkData.nPressure) * 1.25 * (double)nPenWidthLevel) / (double)m_nSignPadMaxPressure;
                            }

                            double dblLastXInPixel = signCanvasObj.nLastRawX * (double)LD1000_SCREEN_WIDTH / (double)LD1000_PAD_WIDTH;
                            double dblLastYInPixel = signCanvasObj.nLastRawY * (double)LD1000_SCREEN_HEIGHT / (double)LD1000_PAD_HEIGHT;
                            dblLastXInPixel -= nLANLEROFLeftX;
                            dblLastYInPixel -= nLANLEROFTopY;

                            double dblRawXInPixel = (double)oneSignInkData.nX * (double)LD1000_SCREEN_WIDTH / (double)LD1000_PAD_WIDTH;
                            double dblRawYInPixel = (double)oneSignInkData.nY * (double)LD1000_SCREEN_HEIGHT / (double)LD1000_PAD_HEIGHT;
                            dblRawXInPixel -= nLANLEROFLeftX;
                            dblRawYInPixel -= nLANLEROFTopY;

                            Pen sigPen = new Pen(sigPen_brush, sigPen_width);
                            sigPen.StartLineCap = sigPen.EndLineCap = sigPen.DashCap = PenLineCap.Round;
                            sigPen.LineJoin = PenLineJoin.Round;
                            dwC.DrawLine(sigPen, new Point(dblLastXInPixel, dblLastYInPixel), new Point(dblRawXInPixel, dblRawYInPixel));
                            signCanvasObj.nLastRawX = oneSignInkData.nX;
                            signCanvasObj.nLastRawY = oneSignInkData.nY;
                            signCanvasObj.nLastPressure = oneSignInkData.nPressure;

                        }
                        else if (oneSignInkData.nState == TELRARIX_LD1000_PENUP)
                        {//do nothing
                        }

                    }
                }
            }

            Rect rc = dtV.ContentBounds;

            RenderTargetBitmap rtB = new RenderTargetBitmap((int)rc.Width, (int)rc.Height, 96d, 96d, PixelFormats.Pbgra32);
            rtB.Render(dtV);

            using (var ms = new MemoryStream())
            {
                PngBitmapEncoder pngEnc = new PngBitmapEncoder();
                pngEnc.Frames.Add(BitmapFrame.Create(rtB));
                pngEnc.Save(ms);
                string strPNGBase64Data = ConvertToBase64(ms);
                ResponseSignCanvas(strPNGBase64Data);
            }

            dtV = null;
        }

        /// <summary>
        /// Rectangle with inclusive double edges. The constructor is used to create the 9999/-1
        /// sentinel values, which the first recorded point replaces.
        /// </summary>
        struct MyRect
        {
            public double dblLeft;
            public double dblTop;
            public double dblRight;
            public double dblBottom;
            public MyRect(double tmpLeft, double tmpTop, double tmpRight, double tmpBottom)
            {
                dblLeft = tmpLeft;
                dblTop = tmpTop;
                dblRight = tmpRight;
                dblBottom = tmpBottom;
            }

        }
    }//public class MainWindow : Window

}
