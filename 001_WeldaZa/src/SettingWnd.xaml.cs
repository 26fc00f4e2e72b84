/*
 * Settings dialog: the caller constructs it with a title, calls UpdateSettingInfo to fill the
 * public fields and set the control texts, then shows it. OK copies the check boxes and, when
 * valid, the port back into those fields, then sets DialogResult to true, which closes the window;
 * ForciblyShutdown closes it with false. As the user types, the port box is stripped to digits,
 * and a notice appears whenever its text differs from the stored port.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace WeldaZa
{
    /// <summary>
    /// SettingWnd.xaml 的互動邏輯
    /// </summary>
    public partial class SettingWnd : Window
    {
        /// <summary>
        /// Stored by the constructor and applied to Title when the window loads.
        /// </summary>
        private string m_strTitle = string.Empty;
        /// <summary>
        /// Selects the label text: 1 and 2 pick their own strings, and any other value picks the
        /// English set. The port notice in tbPortNumber_TextChanged makes the same choice.
        /// </summary>
        public int m_nUILangId;
        /// <summary>
        /// Public results: UpdateSettingInfo fills them and OK overwrites them. A caller reads them
        /// after the dialog returns true.
        /// </summary>
        public bool m_bEnableAutoReboot;
        public bool m_bEnableErrorLog;
        public int m_nWebSocketPortNumber;
        private const int UILangID_CHT = 1;
        private const int UILangID_CHS = 2;
        private const int UILangID_ENG = 3;

        /// <summary>
        /// Matches each run of characters outside ASCII 0-9, so replacing matches with "" leaves
        /// only digits.
        /// </summary>
        static readonly Regex rg = new Regex("[^0-9]+");

        public SettingWnd(string strTitle)
        {
            m_strTitle = strTitle;
            InitializeComponent();
            this.Loaded += SettingWnd_Loaded;
        }

        private void SettingWnd_Loaded(object sender, RoutedEventArgs e)
        {
            this.Title = m_strTitle;
        }

        private void tbBtnOK_Click( object sender, RoutedEventArgs e )
        {
            // IsChecked is bool?, so an indeterminate (null) box counts as unchecked.
            if ( chkboxAutoReboot.IsChecked == true)
                m_bEnableAutoReboot = true;
            else
                m_bEnableAutoReboot = false;

            if ( chkboxEnableLog.IsChecked == true)
                m_bEnableErrorLog = true;
            else
                m_bEnableErrorLog = false;

            int nPortNumber;
            // If parsing fails (an empty box, or more digits than fit in an int) or the number is
            // no port (1 to 65535), the port passed to UpdateSettingInfo is kept.
            if (int.TryParse(tbPortNumber.Text, out nPortNumber) && nPortNumber >= 1 && nPortNumber <= 65535)
                m_nWebSocketPortNumber = nPortNumber;

            // Setting DialogResult closes the window and becomes the return value of ShowDialog.
            // WPF allows this only for a window opened with ShowDialog.
            this.DialogResult = true;
        }

        public void ForciblyShutdown()
        {
            // Lets the owner close an open dialog from code. ShowDialog then returns false, and
            // the fields keep the values given to UpdateSettingInfo.
            this.DialogResult = false;
        }

        public void UpdateSettingInfo(int nUILangId, bool bEnableAutoReboot, bool bEnableErrorLog, int nPortNumber)
        {
            // The fields are set before the controls because setting tbPortNumber.Text below
            // raises TextChanged. That handler compares the box with m_nWebSocketPortNumber, and
            // since the new port is already stored, the notice is cleared.
            m_nUILangId = nUILangId;
            m_bEnableAutoReboot = bEnableAutoReboot;
            m_bEnableErrorLog = bEnableErrorLog;
            m_nWebSocketPortNumber = nPortNumber;

            // UILangID_CHT and UILangID_CHS get their own Unicode-escaped strings, and any other
            // id falls to the English branch.
            if ( m_nUILangId == UILangID_CHT)
            {
                //Using Unicode for translate
                chkboxAutoReboot.Content = "\u958B\u6A5F\u5F8C\u81EA\u52D5\u555F\u52D5\u3002";
                chkboxEnableLog.Content = "\u958B\u555F\u932F\u8AA4Log\u529F\u80FD\u3002";
                lblPortNumber.Content = "\u9023\u63A5\u57E0 : ";
                tbBtnOK.Content = "\u78BA\u5B9A";
            }
            else if (m_nUILangId == UILangID_CHS)
            {
                //Using Unicode for translate
                chkboxAutoReboot.Content = "\u5F00\u673A\u540E\u81EA\u52A8\u542F\u52A8\u3002";
                chkboxEnableLog.Content = "\u5F00\u542F\u9519\u8BEFLog\u529F\u80FD\u3002";
                lblPortNumber.Content = "\u7AEF\u53E3 : ";
                tbBtnOK.Content = "\u786E\u5B9A";

            }
            else //(m_nUILangId == UILangID_ENG) and others.
            {
                chkboxAutoReboot.Content = "Auto launch at startup.";
                chkboxEnableLog.Content = "Enable error logging.";
                lblPortNumber.Content = "Port:";
                tbBtnOK.Content = "OK";
            }

            // The controls show the passed values only from this point, so the dialog displays
            // them only after this call.
            chkboxAutoReboot.IsChecked = m_bEnableAutoReboot;
            chkboxEnableLog.IsChecked = m_bEnableErrorLog;
            tbPortNumber.Text = m_nWebSocketPortNumber.ToString();
        }

        private void tbPortNumber_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Assigning Text moves the caret, so its position less the non-digits before it is
            // saved here and put back after the non-digits are stripped.
            int savedcarat = rg.Replace(tbPortNumber.Text.Substring(0, tbPortNumber.SelectionStart), "").Length;
            tbPortNumber.Text = rg.Replace(tbPortNumber.Text, "");

            // Example: with text "12a3" and the caret after "a" (index 3), the prefix "12a" strips
            // to "12". The text becomes "123" and the caret goes to index 2, between "2" and "3".
            tbPortNumber.SelectionStart = savedcarat;

            // The values are compared as strings, so "0123" counts as changed from port 123, and
            // an empty box also shows the notice.
            if (String.Compare(m_nWebSocketPortNumber.ToString(), tbPortNumber.Text) == 0)
            {
                tblkPortNumberChanged.Text = "";
            }
            else
                {
                    // Same language choice as UpdateSettingInfo, and every branch uses DimGray.
                    if (m_nUILangId == UILangID_CHT)
                    {
                        //Using Unicode for translate
                        tblkPortNumberChanged.Text = "\u9023\u63A5\u57E0\u8B8A\u66F4\u5C07\u5728\u4E0B\u6B21\u555F\u52D5\u670D\u52D9\u5F8C\u751F\u6548\u3002";
                        tblkPortNumberChanged.Foreground = Brushes.DimGray;
                    }
                    else if (m_nUILangId == UILangID_CHS)
                    {
                        //Using Unicode for translate
                        tblkPortNumberChanged.Text = "\u7AEF\u53E3\u53D8\u66F4\u5C06\u5728\u4E0B\u6B21\u542F\u52A8\u670D\u52A1\u540E\u751F\u6548\u3002";
                        tblkPortNumberChanged.Foreground = Brushes.DimGray;
                    }
                    else //(m_nUILangId == UILangID_ENG) and others.
                    {
                        tblkPortNumberChanged.Text = "Port number change will take effect at next service restart.";
                        tblkPortNumberChanged.Foreground = Brushes.DimGray;
                    }
                }
            }

    }
}
