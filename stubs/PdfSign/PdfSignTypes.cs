// Stand-in for the sign pad SDK PdfSign: the types the PDF Sign Demo uses.
using System;
using System.Collections.Generic;
using System.Drawing;

namespace PdfSign
{
    public enum ErrorCode
    {
        ERR_SUCCESS = 0,
        ERR_INVALID_PARAMETER = -1,
        ERR_SIGN_STOP = -2,
        ERR_TRIAL_EXPIRED = -3
    }

    public enum DeviceType
    {
        LD1000,
        LD1000F
    }

    public class SignParam
    {
        public string InputFile { get; set; }
        public string OutputFile { get; set; }
        public string Password { get; set; }
        public int StrokeThickness { get; set; }
        public Color StrokeColor { get; set; }
        public List<Color> FingerprintColors { get; set; }
    }

    public class SignEndArgs : EventArgs
    {
        public ErrorCode ErrorCode { get; private set; }

        public SignEndArgs(ErrorCode errorCode)
        {
            ErrorCode = errorCode;
        }
    }
}
