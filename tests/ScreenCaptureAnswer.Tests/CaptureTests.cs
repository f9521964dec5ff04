/*
 * Runs the whole capture path on the real screen. A borderless window shows question text at the
 * top left, and the saved capture region covers exactly that window. Clicking the main window's
 * buttons then captures, reads and answers it, and the answer is read from the answer window's
 * rich text box by reflection. The last test calls the OCR helper directly on a drawn bitmap.
 */
using System.Drawing;
using System.Windows.Forms;
using Xunit;

namespace ScreenCaptureAnswer.Tests
{
    public class CaptureTests
    {
        private const string CapitalQuestion = @"{""questions"":[{""type"":""Single"",""question"":""中华人民共和国的首都是哪个城市"",""options"":[""上海"",""北京"",""广州"",""深圳""],""answer"":""B""}]}";
        /// <summary>
        /// Used both as the question window's bounds and as the saved capture region, so the
        /// capture sees only the text window.
        /// </summary>
        private static readonly Rectangle QuestionBounds = new Rectangle(0, 0, 640, 200);

        /// <summary>A borderless white window at the top left of the screen with the text on it.</summary>
        private static Form ShowText(string text)
        {
            var window = new Form { FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, Bounds = QuestionBounds, BackColor = Color.White };
            window.Controls.Add(new Label { Text = text, Font = new Font("WenQuanYi Micro Hei", 20), ForeColor = Color.Black, Location = new Point(30, 25), AutoSize = true });
            window.Show();
            // Events are pumped before and after a short wait, so the window and its label are
            // painted before anything captures them.
            Application.DoEvents();
            System.Threading.Thread.Sleep(300);
            Application.DoEvents();
            return window;
        }

        /// <summary>A main window whose saved capture region is the question window, capture enabled.</summary>
        private static MainForm StartWithRegion()
        {
            TestEnvironment.SaveSettings(QuestionBounds);
            return new MainForm();
        }

        private static RichTextBox CaptureNow(MainForm form)
        {
            TestEnvironment.Click(TestEnvironment.Find<Button>(form, b => b.Text == "立即截图识别"));
            // The title changes while a capture is processed and returns to 截屏答题程序 when it is
            // done, so waiting for it waits for the answer.
            TestEnvironment.PumpUntil(() => form.Text == "截屏答题程序");
            var answerWindow = TestEnvironment.Field<AnswerDisplayForm>(form, "_answerDisplayForm");
            Assert.True(answerWindow.Visible);
            return TestEnvironment.Field<RichTextBox>(answerWindow, "_answerRichTextBox");
        }

        [Fact]
        public void AQuestionOnTheScreenIsAnsweredWithTheCorrectOptionInRed()
        {
            TestEnvironment.BankWith(CapitalQuestion);
            using (var question = ShowText("中华人民共和国的首都是哪个城市？\nA. 上海    B. 北京\nC. 广州    D. 深圳"))
            using (var form = StartWithRegion())
            {
                TestEnvironment.Click(TestEnvironment.Find<Button>(form, b => b.Text == "启用截图答题"));
                var answer = CaptureNow(form);

                // In the answer window there is no [CORRECT] marker and line ends are \n. The
                // correct option is marked by colour instead, which is checked on its two
                // characters below.
                Assert.StartsWith("单选题\n问题: 中华人民共和国的首都是哪个城市\n选项:\nA. 上海\nB. 北京\n", answer.Text);
                Assert.Contains("答案: B", answer.Text);
                answer.Select(answer.Text.IndexOf("北京"), 2);
                Assert.Equal(Color.Red.ToArgb(), answer.SelectionColor.ToArgb());
                answer.Select(answer.Text.IndexOf("上海"), 2);
                Assert.NotEqual(Color.Red.ToArgb(), answer.SelectionColor.ToArgb());
            }
        }

        [Fact]
        public void NothingIsCapturedBeforeCaptureIsEnabled()
        {
            TestEnvironment.BankWith(CapitalQuestion);
            using (var form = StartWithRegion())
            {
                // Without 启用截图答题, the click must leave the title unchanged, set the status text
                // and keep the answer window hidden.
                TestEnvironment.Click(TestEnvironment.Find<Button>(form, b => b.Text == "立即截图识别"));

                Assert.Equal("截屏答题程序", form.Text);
                Assert.All(form.Controls.Find("statusLabel", true), label => Assert.Equal("请先启用截图答题功能", label.Text));
                Assert.False(TestEnvironment.Field<AnswerDisplayForm>(form, "_answerDisplayForm").Visible);
            }
        }

        [Fact]
        public void ARegionWithoutTextSaysThatOcrReadNothing()
        {
            TestEnvironment.BankWith(CapitalQuestion);
            using (var blank = ShowText(""))
            using (var form = StartWithRegion())
            {
                TestEnvironment.Click(TestEnvironment.Find<Button>(form, b => b.Text == "启用截图答题"));

                // A white region with no text yields only the failure message.
                Assert.Equal("OCR识别失败，未能识别到文本\n", CaptureNow(form).Text);
            }
        }

        [Fact]
        public void OcrReadsTheTextOfABitmapThroughTheLibrary()
        {
            using (var bitmap = new Bitmap(420, 90))
            using (var graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(Color.White);
                graphics.DrawString("人民共和国 Beijing 2026", new Font("WenQuanYi Micro Hei", 22), Brushes.Black, 15, 20);

                var text = new OcrHelper().RecognizeImage(bitmap);

                // Spaces are removed before comparing, so the check does not depend on how the
                // recognised words are spaced.
                Assert.Equal("人民共和国Beijing2026", text.Replace(" ", ""));
            }
        }
    }
}
