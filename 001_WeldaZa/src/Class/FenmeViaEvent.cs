namespace WeldaZa.Class
{
    /// <summary>
    /// The JSON answer sent to a web page.
    /// </summary>
    public class FenmeViaEvent
    {
        public int Command { get; set; }
        public string Result { get; set; }
        public string Data { get; set; }
        public string Data2 { get; set; }
        public string Data3 { get; set; }
    }
}
