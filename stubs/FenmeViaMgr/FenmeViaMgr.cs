// Stand-in for the pad program FenmeViaMgr.exe: a 1280x800 window in place of the pad's screen,
// browser, pen and fingerprint reader. It answers WeldaZa's requests with the
// window messages and memory-mapped files that WeldaZa's MainWindow writes and reads; mouse strokes
// over the last sign canvas stand for the pen.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Newtonsoft.Json;
using WeldaZa.Class;

namespace FenmeViaMgr
{
    static class Program
    {
        /// <summary>
        /// Started by WeldaZa as: FenmeViaMgr.exe Initial &lt;WeldaZa window handle&gt; &lt;log flag&gt;
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            if (args.Length < 2 || args[0] != "Initial")
                return;

            Application.EnableVisualStyles();
            Application.Run(new PadForm(new IntPtr(long.Parse(args[1]))));
        }
    }

    class PadForm : Form
    {
        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern uint RegisterWindowMessage(string lpString);

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int PostMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

        private const int LD1000_SCREEN_WIDTH = 1280;
        private const int LD1000_SCREEN_HEIGHT = 800;
        private const int LD1000_PAD_WIDTH = 21692;
        private const int LD1000_PAD_HEIGHT = 13564;
        private const int MAX_PRESSURE = 1024;
        private const int MMF_MAX_SIZE = 1024;
        private const string SIGNPAD_ID = "LD1000-STAND-IN";

        private const int PENDOWN = 1;
        private const int PENMOVE = 2;
        private const int PENUP = 3;

        private const int ERRID_NO_ERROR = 0;
        private const int ERRID_LD1000_FailedToSaveAsPDF = -6;

        private readonly uint m_RWM_RequestCmdToFenmeViaMgr = RegisterWindowMessage("REQUEST_CMD_TO_FENMEVIAMGR");
        private readonly uint m_RWM_ResponseCmdFromFenmeViaMgr = RegisterWindowMessage("RESPONSE_CMD_FROM_FENMEVIAMGR");
        private readonly uint m_RWM_SignDataFromFenmeViaMgr = RegisterWindowMessage("SIGN_DATA_FROM_FENMEVIAMGR");

        private readonly IntPtr m_WeldaZaWndHandle;
        private readonly MemoryMappedFile m_MMF_ResponseCmdResults = MemoryMappedFile.CreateOrOpen("FenmeViaMgr_ResponseCmdResults", MMF_MAX_SIZE);

        private readonly Label m_lblPage = new Label { Dock = DockStyle.Top, Height = 24 };
        private int m_nSignCanvasUID = -1;
        private Rectangle m_rcSignCanvas = Rectangle.Empty;
        private Point m_ptLast;
        private bool m_bPenDown = false;

        public PadForm(IntPtr weldaZaWndHandle)
        {
            m_WeldaZaWndHandle = weldaZaWndHandle;

            Text = "Sign Pad (stand-in)";
            ClientSize = new Size(LD1000_SCREEN_WIDTH, LD1000_SCREEN_HEIGHT);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            BackColor = Color.White;
            DoubleBuffered = true;

            Button btnFingerprint = new Button { Text = "Fingerprint", Dock = DockStyle.Bottom, Height = 32 };
            btnFingerprint.Click += BtnFingerprint_Click;
            Controls.Add(m_lblPage);
            Controls.Add(btnFingerprint);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            PostResponse(Handle, 1, ERRID_NO_ERROR);
            PostResponse((IntPtr)MAX_PRESSURE, 2, ERRID_NO_ERROR);
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == (int)m_RWM_RequestCmdToFenmeViaMgr)
            {
                ProcessRequest(m.WParam.ToInt32(), m.LParam.ToInt32());
                m.Result = (IntPtr)1;
                return;
            }
            base.WndProc(ref m);
        }

        private void ProcessRequest(int nRequestCmdID, int nLParam)
        {
            switch (nRequestCmdID)
            {
                // No page is loaded here: the URL only shows as text in the top label, where the
                // pad would show it in its browser.
                case 100: // navigate
                    m_lblPage.Text = ReadRequestParameters().strParameter1;
                    PostResponse(Handle, 3, ERRID_NO_ERROR);
                    break;

                // The PDF written is one blank page built by WriteBlankPdf, not the page on the
                // pad's screen.
                case 101: // save as PDF
                    int nErrorID = ERRID_NO_ERROR;
                    try
                    {
                        WriteBlankPdf(ReadRequestParameters().strParameter1);
                    }
                    catch (Exception)
                    {
                        nErrorID = ERRID_LD1000_FailedToSaveAsPDF;
                    }
                    PostResponse(Handle, 4, nErrorID);
                    break;

                case 105: // shutdown
                    PostResponse(Handle, 8, ERRID_NO_ERROR);
                    Close();
                    break;

                case 106: // get sign pad id
                    WriteResponseResults(new FenmeViaMgr_ResponseResults { nCmdID = 9, strResult1 = SIGNPAD_ID });
                    PostResponse(Handle, 9, ERRID_NO_ERROR);
                    break;

                case 107: // update sign canvas rect, lParam = canvas id
                    FenmeViaMgr_RequestParameters parameters = ReadRequestParameters();
                    m_nSignCanvasUID = nLParam;
                    m_rcSignCanvas = new Rectangle(parameters.nSignCanvasRectLeft, parameters.nSignCanvasRectTop,
                                                   parameters.nSignCanvasRectWidth, parameters.nSignCanvasRectHeight);
                    Invalidate();
                    PostResponse(Handle, 10, ERRID_NO_ERROR);
                    break;

                // The 0 or 1 flag in lParam is ignored; the stub only acknowledges the request.
                case 109: // enable mouse, lParam = 0 or 1
                    PostResponse(Handle, 12, ERRID_NO_ERROR);
                    break;

                case 110: // clear sign canvas data
                    Invalidate();
                    PostResponse(Handle, 13, ERRID_NO_ERROR);
                    break;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (m_nSignCanvasUID >= 0)
                e.Graphics.DrawRectangle(Pens.LightGray, m_rcSignCanvas);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (m_nSignCanvasUID < 0 || !m_rcSignCanvas.Contains(e.Location))
                return;

            m_bPenDown = true;
            m_ptLast = e.Location;
            PostSignData(e.Location, PENDOWN);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!m_bPenDown || !m_rcSignCanvas.Contains(e.Location))
                return;

            using (Graphics g = CreateGraphics())
                g.DrawLine(Pens.Black, m_ptLast, e.Location);
            m_ptLast = e.Location;
            PostSignData(e.Location, PENMOVE);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (!m_bPenDown)
                return;

            m_bPenDown = false;
            PostSignData(m_ptLast, PENUP);
        }

        private void BtnFingerprint_Click(object sender, EventArgs e)
        {
            string strImagePath = Path.Combine(Path.GetTempPath(), "FenmeViaMgr_FP_" + Guid.NewGuid().ToString("N") + ".png");
            // The fingerprint image is a blank 256x288 PNG, not a reading from a fingerprint
            // reader.
            using (Bitmap fpImage = new Bitmap(256, 288))
                fpImage.Save(strImagePath, ImageFormat.Png);

            WriteResponseResults(new FenmeViaMgr_ResponseResults { nCmdID = 15, strResult1 = strImagePath });
            PostResponse(Handle, 15, ERRID_NO_ERROR);
        }

        /// <summary>
        /// wParam = (y &lt;&lt; 16) + x in pad units; lParam = (((canvas id &lt;&lt; 8) + pen state) &lt;&lt; 16) + pressure.
        /// </summary>
        private void PostSignData(Point ptScreen, int nPenState)
        {
            int nX = ptScreen.X * LD1000_PAD_WIDTH / LD1000_SCREEN_WIDTH;
            int nY = ptScreen.Y * LD1000_PAD_HEIGHT / LD1000_SCREEN_HEIGHT;
            // Pressure is fixed at half of MAX_PRESSURE while the mouse is down and 0 on pen-up,
            // where a real pen reports varying pressure.
            int nPressure = nPenState == PENUP ? 0 : MAX_PRESSURE / 2;

            PostMessage(m_WeldaZaWndHandle, m_RWM_SignDataFromFenmeViaMgr,
                        (IntPtr)((nY << 16) + nX), (IntPtr)((((m_nSignCanvasUID << 8) + nPenState) << 16) + nPressure));
        }

        private void PostResponse(IntPtr wParam, int nResponseCmdID, int nErrorID)
        {
            PostMessage(m_WeldaZaWndHandle, m_RWM_ResponseCmdFromFenmeViaMgr, wParam, (IntPtr)((nResponseCmdID << 16) + (nErrorID & 0xFFFF)));
        }

        private static FenmeViaMgr_RequestParameters ReadRequestParameters()
        {
            using (MemoryMappedFile mmf = MemoryMappedFile.OpenExisting("FenmeViaMgr_RequestCmdParameters"))
            using (MemoryMappedViewAccessor accessor = mmf.CreateViewAccessor())
            {
                byte[] buffer = new byte[accessor.ReadUInt16(0)];
                accessor.ReadArray(2, buffer, 0, buffer.Length);
                return JsonConvert.DeserializeObject<FenmeViaMgr_RequestParameters>(Encoding.UTF8.GetString(buffer));
            }
        }

        private void WriteResponseResults(FenmeViaMgr_ResponseResults results)
        {
            byte[] buffer = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(results));
            using (MemoryMappedViewAccessor accessor = m_MMF_ResponseCmdResults.CreateViewAccessor())
            {
                accessor.Write(0, (ushort)buffer.Length);
                accessor.WriteArray(2, buffer, 0, buffer.Length);
            }
        }

        private static void WriteBlankPdf(string strPath)
        {
            string[] objects =
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] >>"
            };

            StringBuilder pdf = new StringBuilder("%PDF-1.4\n");
            List<int> offsets = new List<int>();
            for (int i = 0; i < objects.Length; i++)
            {
                offsets.Add(pdf.Length);
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
            }

            int nXref = pdf.Length;
            pdf.Append("xref\n0 ").Append(objects.Length + 1).Append("\n0000000000 65535 f \n");
            foreach (int nOffset in offsets)
                pdf.Append(nOffset.ToString("D10")).Append(" 00000 n \n");
            pdf.Append("trailer\n<< /Size ").Append(objects.Length + 1).Append(" /Root 1 0 R >>\nstartxref\n")
               .Append(nXref).Append("\n%%EOF\n");

            File.WriteAllText(strPath, pdf.ToString(), Encoding.ASCII);
        }
    }
}
