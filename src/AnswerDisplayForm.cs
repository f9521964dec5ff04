/*
 * Shows answer text in a small, semi-transparent, always-on-top black tool window near the
 * bottom-left of the primary screen. UpdateAnswer empties the read-only rich text box and hands
 * the text to ParseAndDisplayAnswer. That method writes the text line by line, puts in red the
 * text that follows a [CORRECT] marker and the rest in white, then scrolls back to the top.
 */
namespace ScreenCaptureAnswer
{
    public class AnswerDisplayForm : System.Windows.Forms.Form
    {
        private readonly System.Windows.Forms.RichTextBox _answerRichTextBox;

        public AnswerDisplayForm()
        {
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            TopMost = true;
            Opacity = 0.8;
            BackColor = System.Drawing.Color.Black;
            ForeColor = System.Drawing.Color.White;
            
            // 默认大小
            Size = new System.Drawing.Size(585, 400);
            Text = "答案显示";
            
            ShowInTaskbar = false;

            // 设置窗体位置到左下角
            var screenBounds = System.Windows.Forms.Screen.PrimaryScreen.Bounds;
            // The window sits 10 pixels from the left edge, with its bottom 10 pixels above the
            // bottom of the primary screen's full bounds. On a screen 1080 pixels high, Y = 1080 -
            // 400 - 10 = 670.
            Location = new System.Drawing.Point(10, screenBounds.Height - Height - 10);

            // 初始化RichTextBox
            _answerRichTextBox = new System.Windows.Forms.RichTextBox
            {
                Dock = System.Windows.Forms.DockStyle.Fill,
                Padding = new System.Windows.Forms.Padding(10),
                ReadOnly = true,
                BackColor = System.Drawing.Color.Black,
                ForeColor = System.Drawing.Color.White,
                Font = new System.Drawing.Font("Microsoft YaHei", 10, System.Drawing.FontStyle.Regular),
                BorderStyle = System.Windows.Forms.BorderStyle.None,
                ScrollBars = System.Windows.Forms.RichTextBoxScrollBars.Vertical
            };
            
            Controls.Add(_answerRichTextBox);
        }

        /// <summary>
        /// Each call replaces what the box shows rather than adding to it, so callers pass the
        /// whole answer at once.
        /// </summary>
        public void UpdateAnswer(string answer)
        {
            // 强制清空所有内容
            _answerRichTextBox.Text = string.Empty;
            _answerRichTextBox.Rtf = string.Empty;
            
            // 直接显示答案，使用不同的方式处理换行符和正确答案标记
            ParseAndDisplayAnswer(answer);
        }
        
        // 直接显示答案，不使用复杂的格式化
        private void ParseAndDisplayAnswer(string answer)
        {
            _answerRichTextBox.Clear();
            
            // 设置默认字体和颜色
            _answerRichTextBox.SelectionFont = new System.Drawing.Font("Microsoft YaHei", 10, System.Drawing.FontStyle.Regular);
            // AppendText writes with the current selection formatting, so setting it here, after
            // Clear, makes the first appended text white in the regular font.
            _answerRichTextBox.SelectionColor = System.Drawing.Color.White;
            
            // 分行处理，实现正确答案高亮
            string[] lines = answer.Split(new[] { "\n" }, System.StringSplitOptions.None);
            
            // 遍历每行，处理正确答案高亮
            foreach (var line in lines)
            {
                // Only the first two pieces are used. For "B. 42[CORRECT]right", "B. 42" is white
                // and "right" is red, and any text after a second marker is not written. Lines are
                // split on "\n" alone, so a "\r" from CRLF input stays at the end of each line,
                // and answer must not be null because Split is called on it directly.
                if (line.Contains("[CORRECT]"))
                {
                    // 分割出[CORRECT]部分
                    var parts = line.Split(new[] { "[CORRECT]" }, System.StringSplitOptions.None);
                    
                    // 显示前半部分（非正确答案）
                    if (parts.Length > 0 && !string.IsNullOrEmpty(parts[0]))
                    {
                        _answerRichTextBox.AppendText(parts[0]);
                    }
                    
                    // 设置红色显示正确答案部分
                    _answerRichTextBox.SelectionColor = System.Drawing.Color.Red;
                    
                    // 显示正确答案部分
                    if (parts.Length > 1 && !string.IsNullOrEmpty(parts[1]))
                    {
                        _answerRichTextBox.AppendText(parts[1]);
                    }
                    
                    // 恢复默认颜色
                    _answerRichTextBox.SelectionColor = System.Drawing.Color.White;
                }
                else
                {
                    // 直接追加没有[CORRECT]标记的行
                    _answerRichTextBox.AppendText(line);
                }
                
                // 添加换行符
                _answerRichTextBox.AppendText("\n");
            }
            
            // 确保光标位于开头
            _answerRichTextBox.SelectionStart = 0;
            // Moving the caret to index 0 and scrolling to it shows a long answer from its first
            // line.
            _answerRichTextBox.ScrollToCaret();
        }
    }
}
