/*
 * Property bags that a JSON deserializer fills from web-page requests. Each carries the Command
 * number, with either loose strings (_RxBasicInfo) or a nested object for pushing a page, placing
 * a sign canvas, or saving an image with crop margins.
 */
using System.Windows;

namespace WeldaZa.Class
{
    // The JSON requests that web pages send.

    public class _RxBasicInfo
    {
        public int Command { get; set; }
        public string Data { get; set; }
        public string Data2 { get; set; }
    }

    public class _RxPushWebPageToSignPadInfo
    {
        public int Command { get; set; }
        public _PushWebPageData Data { get; set; }
    }

    public class _PushWebPageData
    {
        public int type { get; set; }
        public string url { get; set; }
    }

    public class _RxUpdateSignCanvasInfo
    {
        public int Command { get; set; }
        public _SignCanvasData Data { get; set; }
    }

    public class _SignCanvasData
    {
        public int ID { get; set; }
        public int PenWidthLevel { get; set; }
        public int PenStyle { get; set; }
        /// <summary>
        /// A System.Windows.Point, so the canvas corner has double X and Y, unlike the int Width
        /// and Height.
        /// </summary>
        public Point LeftTopPosition { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
    }

    public class _RxSaveImageInfo
    {
        public int Command { get; set; }
        public string ImageFilePath { get; set; }
        public int CropImageHorizontalMargin { get; set; }
        public int CropImageVerticalMargin { get; set; }
    }
}
