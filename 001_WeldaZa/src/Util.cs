/*
 * Caches the first window's device transform scale (device pixels per device-independent unit) in
 * two static fields, and later calls return without reading it again.
 */
using System.Windows;
using System.Windows.Media;

namespace WeldaZa
{
    class Util
    {
        public static double dpiXRatio = 0;
        public static double dpiYRatio = 0;

        public static void GetDpiSetting(Window target)
        {
            if ( dpiXRatio > 0 || dpiYRatio > 0 )
                return;
            // FromVisual finds a source only for a window already connected to one, such as a
            // shown window.
            Matrix m = PresentationSource.FromVisual(target).CompositionTarget.TransformToDevice;
            dpiXRatio = m.M11;
            dpiYRatio = m.M22;
        }
    }
}
