using System;
using System.Drawing;
using System.Windows.Forms;

namespace ScreenCaptureAnswer
{
    /// <summary>
    /// Takes screenshots and lets the user drag out a capture region. The selector shows a still
    /// screenshot of the whole primary screen and draws the rectangle being dragged over it.
    /// </summary>
    public class ScreenCaptureHelper
    {
        /// <summary>
        /// Returns a new bitmap of the given screen area; the caller disposes it.
        /// </summary>
        public Bitmap CaptureScreenRegion(Rectangle region)
        {
            var bitmap = new Bitmap(region.Width, region.Height);
            using (var graphics = Graphics.FromImage(bitmap))
            {
                graphics.CopyFromScreen(region.Location, Point.Empty, region.Size);
            }
            return bitmap;
        }

        /// <summary>
        /// Returns the dragged rectangle in screen coordinates, or Rectangle.Empty when the user
        /// presses Escape.
        /// </summary>
        public Rectangle ShowScreenCaptureSelector()
        {
            var screenBounds = Screen.PrimaryScreen.Bounds;
            using (var screenshot = CaptureScreenRegion(screenBounds))
            using (var selector = new RegionSelectorForm(screenshot, screenBounds))
            {
                if (selector.ShowDialog() != DialogResult.OK)
                {
                    return Rectangle.Empty;
                }
                var selection = selector.Selection;
                selection.Offset(screenBounds.Location);
                return selection;
            }
        }

        /// <summary>
        /// Borderless window over the primary screen. A press starts the rectangle, dragging
        /// stretches it, and releasing a rectangle with a non-zero size ends the selection.
        /// </summary>
        private class RegionSelectorForm : Form
        {
            private readonly Bitmap _screenshot;
            private readonly Pen _selectionPen = new Pen(Color.Red, 2);
            private Point _startPoint;
            private bool _isSelecting;

            // 选区（窗体坐标）
            public Rectangle Selection { get; private set; }

            public RegionSelectorForm(Bitmap screenshot, Rectangle screenBounds)
            {
                _screenshot = screenshot;
                Text = "截图选取";
                FormBorderStyle = FormBorderStyle.None;
                StartPosition = FormStartPosition.Manual;
                Bounds = screenBounds;
                TopMost = true;
                ShowInTaskbar = false;
                KeyPreview = true;
                Cursor = Cursors.Cross;
                DoubleBuffered = true;
            }

            protected override void OnKeyDown(KeyEventArgs e)
            {
                // Escape 取消选择
                if (e.KeyCode == Keys.Escape)
                {
                    DialogResult = DialogResult.Cancel;
                }
                base.OnKeyDown(e);
            }

            protected override void OnMouseDown(MouseEventArgs e)
            {
                if (e.Button == MouseButtons.Left)
                {
                    _startPoint = e.Location;
                    _isSelecting = true;
                    Selection = Rectangle.Empty;
                }
                base.OnMouseDown(e);
            }

            protected override void OnMouseMove(MouseEventArgs e)
            {
                if (_isSelecting)
                {
                    UpdateSelection(e.Location);
                }
                base.OnMouseMove(e);
            }

            protected override void OnMouseUp(MouseEventArgs e)
            {
                if (_isSelecting && e.Button == MouseButtons.Left)
                {
                    _isSelecting = false;
                    UpdateSelection(e.Location);
                    // 只单击没有拖动时继续等待选择
                    if (Selection.Width > 0 && Selection.Height > 0)
                    {
                        DialogResult = DialogResult.OK;
                    }
                }
                base.OnMouseUp(e);
            }

            private void UpdateSelection(Point point)
            {
                Selection = Rectangle.FromLTRB(
                    Math.Min(_startPoint.X, point.X), Math.Min(_startPoint.Y, point.Y),
                    Math.Max(_startPoint.X, point.X), Math.Max(_startPoint.Y, point.Y));
                Invalidate();
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                e.Graphics.DrawImage(_screenshot, 0, 0, _screenshot.Width, _screenshot.Height);
                if (Selection != Rectangle.Empty)
                {
                    e.Graphics.DrawRectangle(_selectionPen, Selection);
                }
                base.OnPaint(e);
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    _selectionPen.Dispose();
                }
                base.Dispose(disposing);
            }
        }
    }
}
