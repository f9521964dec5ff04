using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ScreenCaptureAnswer
{
    /// <summary>
    /// Under Mono on X11, Form.Region only clips painting: the window still covers the screen and
    /// takes the mouse over its whole bounds, and TransparencyKey is ignored. This makes the
    /// region the X shape of the window as well, which is what Form.Region does on Windows.
    /// </summary>
    internal static class X11WindowShape
    {
        private const int ShapeBounding = 0;
        private const int ShapeSet = 0;
        private const int Unsorted = 0;

        /// <summary>
        /// One connection of its own, opened at the first call and kept, since the shape changes
        /// on every step of a drag.
        /// </summary>
        private static IntPtr _display;

        [StructLayout(LayoutKind.Sequential)]
        private struct XRectangle
        {
            public short X, Y;
            public ushort Width, Height;
        }

        [DllImport("libX11.so.6")]
        private static extern IntPtr XOpenDisplay(IntPtr displayName);

        [DllImport("libX11.so.6")]
        private static extern int XFlush(IntPtr display);

        [DllImport("libX11.so.6")]
        private static extern int XQueryTree(IntPtr display, IntPtr window, out IntPtr root, out IntPtr parent, out IntPtr children, out uint childCount);

        [DllImport("libX11.so.6")]
        private static extern int XFree(IntPtr data);

        [DllImport("libXext.so.6")]
        private static extern void XShapeCombineRectangles(IntPtr display, IntPtr window, int kind, int xOffset, int yOffset, XRectangle[] rectangles, int count, int operation, int ordering);

        public static void Apply(Form form, Region region)
        {
            if (Environment.OSVersion.Platform != PlatformID.Unix || !form.IsHandleCreated
                || string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")))
            {
                return;
            }

            if (_display == IntPtr.Zero)
            {
                _display = XOpenDisplay(IntPtr.Zero);
                if (_display == IntPtr.Zero)
                {
                    return;
                }
            }

            // Mono draws a form in a client window inside its top-level window, whose shape
            // decides what shows and takes the mouse.
            XQueryTree(_display, form.Handle, out _, out var topLevel, out var children, out _);
            if (children != IntPtr.Zero)
            {
                XFree(children);
            }
            var rectangles = Array.ConvertAll(region.GetRegionScans(new Matrix()), r => new XRectangle
            {
                X = (short)r.X, Y = (short)r.Y, Width = (ushort)r.Width, Height = (ushort)r.Height
            });
            XShapeCombineRectangles(_display, topLevel, ShapeBounding, 0, 0, rectangles, rectangles.Length, ShapeSet, Unsorted);
            XFlush(_display);
        }
    }
}
