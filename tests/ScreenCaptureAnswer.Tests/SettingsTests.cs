/*
 * Drives the settings side of the main window: picking the capture region in the selector, the
 * overlay that shows and resizes it, the capture shortcut, and settings read back at start. Mouse
 * and key input comes from calling the forms' protected handlers through reflection. Results are
 * checked on the forms and in app_config.json.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ScreenCaptureAnswer.Tests
{
    public class SettingsTests
    {
        private static Rectangle SavedRegion()
        {
            var region = JObject.Parse(File.ReadAllText(TestEnvironment.ConfigPath))["CaptureRegion"];
            return new Rectangle((int)region["X"], (int)region["Y"], (int)region["Width"], (int)region["Height"]);
        }

        /// <summary>
        /// One press, one move and one release, all with the left button.
        /// </summary>
        private static void Drag(Form form, Point from, Point to)
        {
            TestEnvironment.Call(form, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, from.X, from.Y, 0));
            TestEnvironment.Call(form, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, to.X, to.Y, 0));
            TestEnvironment.Call(form, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, to.X, to.Y, 0));
        }

        /// <summary>Clicks 截图选取设置 and, once the selector is open, lets the action work it.</summary>
        private static void UseSelector(MainForm form, Action<Form> action)
        {
            // The click opens the selector as a modal dialog and returns only when it closes. The
            // timer keeps ticking inside the dialog's message loop, so it is what finds the
            // selector. It stops before acting, so the action runs once.
            var timer = new Timer { Interval = 200 };
            timer.Tick += (s, e) =>
            {
                // Found by type name because the selector class is private.
                var selector = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "RegionSelectorForm");
                if (selector != null)
                {
                    timer.Stop();
                    action(selector);
                }
            };
            timer.Start();
            TestEnvironment.Click(TestEnvironment.Find<Button>(form, b => b.Text == "截图选取设置"));
            timer.Dispose();
        }

        [Fact]
        public void DraggingOutARegionSavesItAndShowsTheOverlay()
        {
            TestEnvironment.EmptyBank();
            using (var form = new MainForm())
            {
                form.Show();
                // Dragged up and to the left. The selector orders the corners with Min and Max, so
                // (300,200) to (100,50) gives left 100, top 50, width 200, height 150. With the
                // primary screen at the origin, the offset added afterwards leaves that unchanged.
                UseSelector(form, selector => Drag(selector, new Point(300, 200), new Point(100, 50)));

                var overlay = TestEnvironment.Field<CaptureRegionForm>(form, "_captureRegionForm");
                Assert.Equal(new Rectangle(100, 50, 200, 150), SavedRegion());
                Assert.True(overlay.Visible);
                Assert.Equal(new Rectangle(100, 50, 200, 150), overlay.RegionRect);
            }
        }

        [Fact]
        public void EscapeInTheSelectorKeepsTheRegion()
        {
            TestEnvironment.EmptyBank();
            TestEnvironment.SaveSettings(new Rectangle(10, 20, 300, 200));
            using (var form = new MainForm())
            {
                form.Show();
                // Escape cancels the dialog, which then returns Rectangle.Empty. The earlier
                // region must stay both in the form and in the file.
                UseSelector(form, selector => TestEnvironment.Call(selector, "OnKeyDown", new KeyEventArgs(Keys.Escape)));

                Assert.Equal(new Rectangle(10, 20, 300, 200), TestEnvironment.Field<Rectangle>(form, "_selectedCaptureRegion"));
                Assert.Equal(new Rectangle(10, 20, 300, 200), SavedRegion());
            }
        }

        [Fact]
        public void OverlayShowsOnlyItsFrameAndResizesFromItsEdgesAndCorners()
        {
            TestEnvironment.EmptyBank();
            TestEnvironment.SaveSettings(new Rectangle(100, 100, 200, 100));
            using (var form = new MainForm())
            {
                var overlay = TestEnvironment.Field<CaptureRegionForm>(form, "_captureRegionForm");
                // The overlay's region holds only the frame: a point on the left edge is inside
                // it, but the centre and a far point are not.
                Assert.True(overlay.Region.IsVisible(new Point(100, 150)));
                Assert.False(overlay.Region.IsVisible(new Point(200, 150)));
                Assert.False(overlay.Region.IsVisible(new Point(600, 500)));

                Drag(overlay, new Point(300, 150), new Point(340, 150)); // right edge
                // Moving the right edge from 300 to 340 widens 200 to 240.
                Assert.Equal(new Rectangle(100, 100, 240, 100), SavedRegion());
                Drag(overlay, new Point(100, 100), new Point(90, 80)); // top-left corner
                // Moving the corner by (-10,-20) gives x 90, y 80, width 240 + 10 = 250 and height
                // 100 + 20 = 120.
                Assert.Equal(new Rectangle(90, 80, 250, 120), SavedRegion());
                // The frame follows the resize: x 90 is now on the edge and x 110 is inside.
                Assert.True(overlay.Region.IsVisible(new Point(90, 150)));
                Assert.False(overlay.Region.IsVisible(new Point(110, 150)));

                Drag(overlay, new Point(90, 150), new Point(300, 150)); // left edge past the 50-pixel minimum
                // Moving the left edge to 300 would leave 340 - 300 = 40 pixels, so the region
                // stays as it was.
                Assert.Equal(new Rectangle(90, 80, 250, 120), SavedRegion());
            }
        }

        [Fact]
        public void OverlayRefusesAMoveOffTheScreen()
        {
            var overlay = new CaptureRegionForm();
            var moves = 0;
            overlay.RegionChanged += (s, region) => moves++;
            overlay.ShowRegion(new Rectangle(100, 100, 200, 100));

            // The first drag moves the region by (-50,-30) to (50,70). The second would put its
            // left side at 50 - 150 = -100, off the screen.
            Drag(overlay, new Point(200, 150), new Point(150, 120));
            Drag(overlay, new Point(200, 150), new Point(50, 150));

            Assert.Equal(new Rectangle(50, 70, 200, 100), overlay.RegionRect);
            // The refused move raises no RegionChanged.
            Assert.Equal(1, moves);
            overlay.Dispose();
        }

        [Fact]
        public void ACapturedShortcutIsShownSavedAndStartsTheCapture()
        {
            TestEnvironment.EmptyBank();
            TestEnvironment.SaveSettings(new Rectangle(0, 0, 200, 100));
            using (var form = new MainForm())
            {
                form.Show();
                var label = (Label)form.Controls.Find("shortcutValueLabel", true)[0];
                Assert.True(label.Parent.Parent.Height > 100, "the 快捷键设置 group has a row of its own");
                TestEnvironment.Click(label);
                // Ctrl alone must not end the capture; Ctrl+F2 does, and the later key-up and F3
                // must not replace it.
                TestEnvironment.Call(form, "OnKeyDown", new KeyEventArgs(Keys.ControlKey | Keys.Control));
                TestEnvironment.Call(form, "OnKeyDown", new KeyEventArgs(Keys.F2 | Keys.Control));
                TestEnvironment.Call(form, "OnKeyUp", new KeyEventArgs(Keys.ControlKey));
                TestEnvironment.Call(form, "OnKeyDown", new KeyEventArgs(Keys.F3));

                Assert.Equal("Ctrl+F2", label.Text);
                Assert.Equal(Color.Blue, label.ForeColor);
                // Saved in the Keys enum's ToString form, key first and modifier after.
                Assert.Equal("F2, Control", (string)JObject.Parse(File.ReadAllText(TestEnvironment.ConfigPath))["ShortcutKey"]);

                TestEnvironment.Click(TestEnvironment.Find<Button>(form, b => b.Text == "启用截图答题"));
                // Once capture is enabled, F1 is no longer handled while Ctrl+F2 is, and it starts
                // a capture.
                Assert.False((bool)TestEnvironment.Call(form, "ProcessCmdKey", new Message(), Keys.F1));
                Assert.True((bool)TestEnvironment.Call(form, "ProcessCmdKey", new Message(), Keys.F2 | Keys.Control));
                Assert.Equal("截屏答题程序 - 处理中...", form.Text);
                // Waits for that capture to finish before the form is disposed.
                TestEnvironment.PumpUntil(() => form.Text == "截屏答题程序");
            }
        }

        [Fact]
        public void RegionTopMostAndShortcutComeBackAtTheNextStarts()
        {
            TestEnvironment.EmptyBank();
            TestEnvironment.SaveSettings(new Rectangle(30, 40, 300, 200), topMost: true, shortcut: "F5, Shift");

            // Two starts in turn, so the settings one MainForm loads must still be in the file for
            // the next.
            for (int start = 0; start < 2; start++)
            {
                using (var form = new MainForm())
                {
                    Assert.Equal(new Rectangle(30, 40, 300, 200), TestEnvironment.Field<Rectangle>(form, "_selectedCaptureRegion"));
                    Assert.True(form.TopMost);
                    Assert.True(((CheckBox)form.Controls.Find("chkTopMost", true)[0]).Checked);
                    Assert.Equal(Keys.F5 | Keys.Shift, TestEnvironment.Field<Keys>(form, "_shortcutKey"));
                    Assert.Equal("Shift+F5", form.Controls.Find("shortcutValueLabel", true)[0].Text);
                }
            }
        }
    }
}
