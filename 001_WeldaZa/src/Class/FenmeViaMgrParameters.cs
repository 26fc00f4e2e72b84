namespace WeldaZa.Class
{
    // The JSON that WeldaZa and FenmeViaMgr.exe pass through their memory-mapped files.

    public class FenmeViaMgr_RequestParameters
    {
        public int nCmdID;
        public string strParameter1;
        public int nSignCanvasRectLeft;
        public int nSignCanvasRectTop;
        public int nSignCanvasRectWidth;
        public int nSignCanvasRectHeight;
    }

    public class FenmeViaMgr_ResponseResults
    {
        public int nCmdID;
        public string strResult1;
    }
}
