// Stand-in for the sign pad SDK PdfSign. It stands for a trial SDK whose trial is over, so
// PPLD1000_InitialAsync answers ERR_TRIAL_EXPIRED. The other members work without a pad: the
// "Sign Pad" window's Close button saves the input PDF as the output.
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PdfSign
{
    public class PdfSignClient
    {
        private Form m_padForm;
        private string m_strLogoFile;

        public event EventHandler<SignEndArgs> SignEnd;

        public Task<ErrorCode> PPLD1000_InitialAsync(DeviceType type, string logoFile)
        {
            return Task.FromResult(ErrorCode.ERR_TRIAL_EXPIRED);
        }

        /// <summary>
        /// Opens the pad window on the calling thread, so SignEnd is raised on that thread.
        /// </summary>
        public ErrorCode PPLD1000_StartSign(SignParam param)
        {
            if (param == null || !File.Exists(param.InputFile) || string.IsNullOrEmpty(param.OutputFile))
                return ErrorCode.ERR_INVALID_PARAMETER;

            Button btnClose = new Button { Text = "\u274CClose", Dock = DockStyle.Bottom, Height = 32 };
            Label lblFile = new Label
            {
                Text = "Signing " + Path.GetFileName(param.InputFile),
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = param.StrokeColor
            };

            m_padForm = new Form
            {
                Text = "Sign Pad",
                ClientSize = new Size(320, 200),
                ControlBox = false,
                StartPosition = FormStartPosition.CenterScreen
            };
            if (File.Exists(m_strLogoFile))
                m_padForm.BackgroundImage = Image.FromFile(m_strLogoFile);
            m_padForm.Controls.Add(lblFile);
            m_padForm.Controls.Add(btnClose);

            btnClose.Click += (sender, e) =>
            {
                File.Copy(param.InputFile, param.OutputFile, true);
                ClosePad();
                RaiseSignEnd(ErrorCode.ERR_SUCCESS);
            };

            m_padForm.Show();
            return ErrorCode.ERR_SUCCESS;
        }

        public ErrorCode PPLD1000_Abort()
        {
            if (m_padForm == null)
                return ErrorCode.ERR_INVALID_PARAMETER;

            ClosePad();
            RaiseSignEnd(ErrorCode.ERR_SIGN_STOP);
            return ErrorCode.ERR_SUCCESS;
        }

        public ErrorCode PPLD1000_SetLogoImage(string logoFile)
        {
            if (!File.Exists(logoFile))
                return ErrorCode.ERR_INVALID_PARAMETER;

            m_strLogoFile = logoFile;
            return ErrorCode.ERR_SUCCESS;
        }

        public string PPLD1000_GetVersion()
        {
            return typeof(PdfSignClient).Assembly.GetName().Version + " (stand-in)";
        }

        public string PPLD1000_GetSerial()
        {
            return "STAND-IN";
        }

        public ErrorCode PPLD1000_UnInitial()
        {
            ClosePad();
            return ErrorCode.ERR_SUCCESS;
        }

        private void ClosePad()
        {
            if (m_padForm == null)
                return;

            m_padForm.Close();
            m_padForm = null;
        }

        private void RaiseSignEnd(ErrorCode errorCode)
        {
            EventHandler<SignEndArgs> handler = SignEnd;
            if (handler != null)
                handler(this, new SignEndArgs(errorCode));
        }
    }
}
