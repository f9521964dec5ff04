/*
 * Shows a dashed blue frame that can be moved and resized, in a borderless, topmost, magenta-keyed
 * window over the primary screen whose shape UpdateFrameRegion cuts down to the frame. _regionRect
 * is the state every part reads: OnPaint draws it, the mouse handlers change it, and each change
 * is followed by UpdateFrameRegion and Invalidate. A press in a grab band starts a resize and a
 * press elsewhere inside the rectangle starts a move; each MouseMove applies the change since
 * _lastMousePosition, and MouseUp or MouseLeave ends it. RegionChanged is raised only by resizes
 * and moves, not by ShowRegion or the RegionRect setter.
 */
namespace ScreenCaptureAnswer
{
    public class CaptureRegionForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// While this is Empty the mouse handlers return at once and OnPaint draws nothing, until
        /// ShowRegion or RegionRect supplies a rectangle.
        /// </summary>
        private System.Drawing.Rectangle _regionRect;
        private System.Drawing.Pen _borderPen;
        private System.Drawing.Brush _cornerBrush;
        /// <summary>
        /// Mirrors Visible: the IsVisible setter, ShowRegion, HideRegion and ToggleVisibility set
        /// both together.
        /// </summary>
        private bool _isVisible;
        private bool _isResizing;
        private bool _isMoving;
        private int _resizeDirection; // 0-无，1-左上，2-右上，3-左下，4-右下，5-上，6-下，7-左，8-右
        /// <summary>
        /// Holds the mouse position of the last accepted move or resize step. A rejected step
        /// leaves it unchanged, so the next delta is measured from the last point that was applied.
        /// </summary>
        private System.Drawing.Point _lastMousePosition;
        /// <summary>
        /// Sets the width of the grab band on each side of an edge, the size of the painted corner
        /// squares and the outward margin of the window shape.
        /// </summary>
        private const int _resizeHandleSize = 10; // 调整大小手柄大小
        private const int _moveThreshold = 5; // 移动阈值

        // 属性
        public System.Drawing.Rectangle RegionRect
        {
            get => _regionRect;
            set
            {
                _regionRect = value;
                UpdateFrameRegion();
                Invalidate();
            }
        }

        public bool IsVisible
        {
            get => _isVisible;
            set
            {
                _isVisible = value;
                Visible = value;
            }
        }

        // 事件
        public event System.EventHandler<System.Drawing.Rectangle>? RegionChanged;

        public CaptureRegionForm()
        {
            InitializeComponent();
            _regionRect = System.Drawing.Rectangle.Empty;
            _isVisible = false;
            _isResizing = false;
            _isMoving = false;
            _resizeDirection = 0;
            
            // 初始化画笔
            _borderPen = new System.Drawing.Pen(System.Drawing.Color.Blue, 2)
            {
                DashStyle = System.Drawing.Drawing2D.DashStyle.Dash
            };
            // Brushes.Blue is a shared stock brush, so Dispose releases only the pen.
            _cornerBrush = System.Drawing.Brushes.Blue;
        }

        // WinForms设计器生成的代码
        private void InitializeComponent()
        {
            this.Name = "CaptureRegionForm";
            this.Text = "截图区域显示";
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.WindowState = System.Windows.Forms.FormWindowState.Maximized;
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Bounds = System.Windows.Forms.Screen.PrimaryScreen.Bounds;
            this.TransparencyKey = System.Drawing.Color.Magenta;
            this.BackColor = System.Drawing.Color.Magenta;
            this.TopMost = true;
            this.Enabled = true; // 窗体必须启用才能接收鼠标事件
            this.ShowInTaskbar = false;
            
            // 设置窗体样式，确保鼠标事件能够被捕获
            this.DoubleBuffered = true;
            this.SetStyle(System.Windows.Forms.ControlStyles.UserPaint | 
                         System.Windows.Forms.ControlStyles.ResizeRedraw | 
                         System.Windows.Forms.ControlStyles.Selectable | 
                         System.Windows.Forms.ControlStyles.AllPaintingInWmPaint | 
                         System.Windows.Forms.ControlStyles.OptimizedDoubleBuffer, true);
            this.UpdateStyles();

            // 添加鼠标事件处理
            this.MouseDown += CaptureRegionForm_MouseDown;
            this.MouseMove += CaptureRegionForm_MouseMove;
            this.MouseUp += CaptureRegionForm_MouseUp;
            this.MouseLeave += CaptureRegionForm_MouseLeave;
        }

        // 鼠标事件处理
        private void CaptureRegionForm_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            // With no frame there is nothing to grab, so presses are ignored.
            if (_regionRect == System.Drawing.Rectangle.Empty) return;

            _lastMousePosition = e.Location;
            // Grab bands win over the interior: a point within _resizeHandleSize of an edge starts
            // a resize even when it also lies inside the rectangle.
            _resizeDirection = GetResizeDirection(e.Location);

            if (_resizeDirection != 0)
            {
                _isResizing = true;
                Cursor = GetCursorByDirection(_resizeDirection);
                Capture = true; // 捕获鼠标，确保即使鼠标移出窗口也能继续拖拽
            }
            else if (_regionRect.Contains(e.Location))
            {
                _isMoving = true;
                Cursor = System.Windows.Forms.Cursors.SizeAll;
                Capture = true; // 捕获鼠标，确保即使鼠标移出窗口也能继续拖拽
            }
        }

        /// <summary>
        /// When no drag is active, this only updates the cursor, using the same tests as MouseDown,
        /// so the cursor shows what a press would do.
        /// </summary>
        private void CaptureRegionForm_MouseMove(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            if (_regionRect == System.Drawing.Rectangle.Empty) return;

            if (_isResizing)
            {
                ResizeRegion(e.Location);
            }
            else if (_isMoving)
            {
                MoveRegion(e.Location);
            }
            else
            {
                // 更新鼠标样式
                int direction = GetResizeDirection(e.Location);
                if (direction != 0)
                {
                    Cursor = GetCursorByDirection(direction);
                }
                else if (_regionRect.Contains(e.Location))
                {
                    Cursor = System.Windows.Forms.Cursors.SizeAll;
                }
                else
                {
                    Cursor = System.Windows.Forms.Cursors.Default;
                }
            }
        }

        /// <summary>
        /// Ends either kind of drag; the rectangle keeps its last accepted value.
        /// </summary>
        private void CaptureRegionForm_MouseUp(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            _isResizing = false;
            _isMoving = false;
            _resizeDirection = 0;
            Cursor = System.Windows.Forms.Cursors.Default;
            Capture = false; // 释放鼠标捕获
        }

        private void CaptureRegionForm_MouseLeave(object sender, System.EventArgs e)
        {
            // 鼠标离开窗口时重置状态
            _isResizing = false;
            _isMoving = false;
            _resizeDirection = 0;
            Cursor = System.Windows.Forms.Cursors.Default;
            Capture = false; // 释放鼠标捕获
        }

        // 获取调整大小方向
        private int GetResizeDirection(System.Drawing.Point mousePos)
        {
            // 检查四个角和边框
            if (IsInCorner(mousePos, _regionRect, _resizeHandleSize))
            {
                // Corners are tested before edges, so a point near a corner resizes two sides.
                // With _regionRect at (100,100), size 200x150, Right 300 and Bottom 250, the point
                // (105,103) gives 1 because X ≤ 110 and Y ≤ 110.
                if (mousePos.X <= _regionRect.X + _resizeHandleSize && mousePos.Y <= _regionRect.Y + _resizeHandleSize) return 1;
                if (mousePos.X >= _regionRect.Right - _resizeHandleSize && mousePos.Y <= _regionRect.Y + _resizeHandleSize) return 2;
                if (mousePos.X <= _regionRect.X + _resizeHandleSize && mousePos.Y >= _regionRect.Bottom - _resizeHandleSize) return 3;
                if (mousePos.X >= _regionRect.Right - _resizeHandleSize && mousePos.Y >= _regionRect.Bottom - _resizeHandleSize) return 4;
            }

            // Edges are checked in the order top, bottom, left, right. On a rectangle no taller
            // than twice the handle size, a point near both horizontal edges therefore reports the
            // top.
            if (IsOnBorder(mousePos, _regionRect, _resizeHandleSize))
            {
                // With the same rectangle, (200,95) is no corner, but it lies 5 above the top edge
                // and between X 100 and 300, so 5 is returned.
                if (System.Math.Abs(mousePos.Y - _regionRect.Y) <= _resizeHandleSize) return 5; // 上
                if (System.Math.Abs(mousePos.Y - _regionRect.Bottom) <= _resizeHandleSize) return 6; // 下
                if (System.Math.Abs(mousePos.X - _regionRect.X) <= _resizeHandleSize) return 7; // 左
                if (System.Math.Abs(mousePos.X - _regionRect.Right) <= _resizeHandleSize) return 8; // 右
            }

            // 0 means neither a corner nor an edge, and callers then fall back to the interior
            // test.
            return 0;
        }

        /// <summary>
        /// Each clause is open on its outer side. For example, any point with X ≤ rect.X +
        /// handleSize and Y ≤ rect.Y + handleSize passes, however far up and left it lies.
        /// </summary>
        private bool IsInCorner(System.Drawing.Point point, System.Drawing.Rectangle rect, int handleSize)
        {
            return (point.X <= rect.X + handleSize && point.Y <= rect.Y + handleSize) ||
                   (point.X >= rect.Right - handleSize && point.Y <= rect.Y + handleSize) ||
                   (point.X <= rect.X + handleSize && point.Y >= rect.Bottom - handleSize) ||
                   (point.X >= rect.Right - handleSize && point.Y >= rect.Bottom - handleSize);
        }

        /// <summary>
        /// Each edge band reaches handleSize on both sides of the line but spans only that edge's
        /// own length, so a point past the end of an edge is in no edge band.
        /// </summary>
        private bool IsOnBorder(System.Drawing.Point point, System.Drawing.Rectangle rect, int handleSize)
        {
            return (System.Math.Abs(point.Y - rect.Y) <= handleSize && point.X >= rect.X && point.X <= rect.Right) ||
                   (System.Math.Abs(point.Y - rect.Bottom) <= handleSize && point.X >= rect.X && point.X <= rect.Right) ||
                   (System.Math.Abs(point.X - rect.X) <= handleSize && point.Y >= rect.Y && point.Y <= rect.Bottom) ||
                   (System.Math.Abs(point.X - rect.Right) <= handleSize && point.Y >= rect.Y && point.Y <= rect.Bottom);
        }

        /// <summary>
        /// Opposite corners share a diagonal cursor and opposite edges share an axis cursor; 0 or
        /// an unknown code gives the default arrow.
        /// </summary>
        private System.Windows.Forms.Cursor GetCursorByDirection(int direction)
        {
            switch (direction)
            {
                case 1: return System.Windows.Forms.Cursors.SizeNWSE; // 左上
                case 2: return System.Windows.Forms.Cursors.SizeNESW; // 右上
                case 3: return System.Windows.Forms.Cursors.SizeNESW; // 左下
                case 4: return System.Windows.Forms.Cursors.SizeNWSE; // 右下
                case 5: return System.Windows.Forms.Cursors.SizeNS; // 上
                case 6: return System.Windows.Forms.Cursors.SizeNS; // 下
                case 7: return System.Windows.Forms.Cursors.SizeWE; // 左
                case 8: return System.Windows.Forms.Cursors.SizeWE; // 右
                default: return System.Windows.Forms.Cursors.Default;
            }
        }

        /// <summary>
        /// Each case moves only the edges its direction names. Moving a left or top edge shifts X
        /// or Y by the delta and shrinks the size by the same amount, which keeps the opposite edge
        /// fixed. With direction 1, rect (100,100,200,150) and a drag of (-20,-10), the result is
        /// (80,90,220,160).
        /// </summary>
        private void ResizeRegion(System.Drawing.Point mousePos)
        {
            var rect = _regionRect;
            var deltaX = mousePos.X - _lastMousePosition.X;
            var deltaY = mousePos.Y - _lastMousePosition.Y;

            switch (_resizeDirection)
            {
                case 1: // 左上
                    rect.X += deltaX;
                    rect.Y += deltaY;
                    rect.Width -= deltaX;
                    rect.Height -= deltaY;
                    break;
                case 2: // 右上
                    rect.Y += deltaY;
                    rect.Width += deltaX;
                    rect.Height -= deltaY;
                    break;
                case 3: // 左下
                    rect.X += deltaX;
                    rect.Width -= deltaX;
                    rect.Height += deltaY;
                    break;
                case 4: // 右下
                    rect.Width += deltaX;
                    rect.Height += deltaY;
                    break;
                case 5: // 上
                    rect.Y += deltaY;
                    rect.Height -= deltaY;
                    break;
                case 6: // 下
                    rect.Height += deltaY;
                    break;
                case 7: // 左
                    rect.X += deltaX;
                    rect.Width -= deltaX;
                    break;
                case 8: // 右
                    rect.Width += deltaX;
                    break;
            }

            // 确保最小尺寸
            if (rect.Width > 50 && rect.Height > 50)
            {
                // A step that would leave either side at 50 pixels or less is dropped whole,
                // together with its state update. The rectangle then stays at its last size above
                // 50 until the mouse comes back.
                _regionRect = rect;
                _lastMousePosition = mousePos;
                UpdateFrameRegion();
                Invalidate();
                RegionChanged?.Invoke(this, _regionRect);
            }
        }

        /// <summary>
        /// Shifts the rectangle by the mouse delta without changing its size, and applies the step
        /// only if the whole rectangle stays inside the primary screen's bounds. On a screen 1920
        /// wide, a rectangle 200 wide at X 1700 can move right by 20 but not by 21.
        /// </summary>
        private void MoveRegion(System.Drawing.Point mousePos)
        {
            var deltaX = mousePos.X - _lastMousePosition.X;
            var deltaY = mousePos.Y - _lastMousePosition.Y;

            var newRect = _regionRect;
            newRect.X += deltaX;
            newRect.Y += deltaY;

            // 确保在屏幕范围内
            if (newRect.X >= 0 && newRect.Y >= 0 && newRect.Right <= System.Windows.Forms.Screen.PrimaryScreen.Bounds.Width && newRect.Bottom <= System.Windows.Forms.Screen.PrimaryScreen.Bounds.Height)
            {
                _regionRect = newRect;
                _lastMousePosition = mousePos;
                UpdateFrameRegion();
                Invalidate();
                RegionChanged?.Invoke(this, _regionRect);
            }
        }

        /// <summary>
        /// The window keeps only the frame line, its corner handles and the band of
        /// _resizeHandleSize outside the frame where it can be grabbed; the rest of the screen,
        /// the captured area included, stays visible and takes the mouse. Where TransparencyKey is
        /// honoured the band is transparent.
        /// </summary>
        private void UpdateFrameRegion()
        {
            // With _regionRect (100,100,200,150), the shape starts as (90,90,220,170) and loses
            // (102,102,196,146). That leaves a band 10 pixels outside and 2 pixels inside each
            // edge.
            var frameRegion = new System.Drawing.Region(System.Drawing.Rectangle.Inflate(_regionRect, _resizeHandleSize, _resizeHandleSize));
            // The inset follows the pen width, so a thicker _borderPen keeps a wider strip inside
            // the edge.
            frameRegion.Exclude(System.Drawing.Rectangle.Inflate(_regionRect, -(int)_borderPen.Width, -(int)_borderPen.Width));
            foreach (var corner in new[] { _regionRect.Location, new System.Drawing.Point(_regionRect.Right, _regionRect.Y), new System.Drawing.Point(_regionRect.X, _regionRect.Bottom), new System.Drawing.Point(_regionRect.Right, _regionRect.Bottom) })
            {
                // Adds the 10x10 squares centred on each corner, the same squares OnPaint fills.
                frameRegion.Union(new System.Drawing.Rectangle(corner.X - (_resizeHandleSize / 2), corner.Y - (_resizeHandleSize / 2), _resizeHandleSize, _resizeHandleSize));
            }
            // The previous Region is disposed only after the new one is assigned, so the form does
            // not hold a disposed region during the switch.
            var oldRegion = Region;
            Region = frameRegion;
            X11WindowShape.Apply(this, frameRegion);
            oldRegion?.Dispose();
        }

        // 绘制事件处理
        protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
        {
            base.OnPaint(e);

            // Each handle starts handleSize / 2 = 5 pixels up and left of its corner, which
            // centres a 10x10 square on it.
            if (_regionRect != System.Drawing.Rectangle.Empty)
            {
                // 绘制边框
                e.Graphics.DrawRectangle(_borderPen, _regionRect);

                // 绘制角标，使用可调整大小
                int handleSize = _resizeHandleSize;
                // 左上角
                e.Graphics.FillRectangle(_cornerBrush, 
                    _regionRect.X - (handleSize / 2), 
                    _regionRect.Y - (handleSize / 2), 
                    handleSize, handleSize);
                // 右上角
                e.Graphics.FillRectangle(_cornerBrush, 
                    _regionRect.Right - (handleSize / 2), 
                    _regionRect.Y - (handleSize / 2), 
                    handleSize, handleSize);
                // 左下角
                e.Graphics.FillRectangle(_cornerBrush, 
                    _regionRect.X - (handleSize / 2), 
                    _regionRect.Bottom - (handleSize / 2), 
                    handleSize, handleSize);
                // 右下角
                e.Graphics.FillRectangle(_cornerBrush, 
                    _regionRect.Right - (handleSize / 2), 
                    _regionRect.Bottom - (handleSize / 2), 
                    handleSize, handleSize);
            }
        }

        // 释放资源
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _borderPen.Dispose();
            }
            base.Dispose(disposing);
        }

        // 显示区域
        public void ShowRegion(System.Drawing.Rectangle region)
        {
            // Makes the form visible and reshapes it around the rectangle as given, with no
            // 50-pixel minimum and no screen-bounds check.
            _regionRect = region;
            _isVisible = true;
            Visible = true;
            UpdateFrameRegion();
            Invalidate();
        }

        // 隐藏区域
        public void HideRegion()
        {
            // Hiding leaves _regionRect as it was, so ToggleVisibility or the IsVisible setter
            // brings back the same frame.
            _isVisible = false;
            Visible = false;
        }

        // 重设区域（切换显示状态）
        public void ToggleVisibility()
        {
            _isVisible = !_isVisible;
            Visible = _isVisible;
        }
    }
}
