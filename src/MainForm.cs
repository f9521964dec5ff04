/*
 * Builds a four-tab window where the user picks a screen region, imports, exports or deletes a
 * question bank, and captures that region to look up an answer. A capture takes the saved region,
 * or the whole primary screen if none is set. It hands the image to OcrHelper on a background
 * task, passes the recognized text to QuestionBankHelper.QueryAnswer, and shows the result in an
 * AnswerDisplayForm. The region, the on-top flag and the shortcut key are held in fields that
 * SaveConfig writes to app_config.json beside the executable; LoadConfig reads them back during
 * construction. The constructor must build the controls before loading the config, because loading
 * and status updates find controls by name.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace ScreenCaptureAnswer
{
    /// <summary>
    /// Main window that owns the helper objects and the two auxiliary forms, and routes button
    /// clicks and the shortcut key to the capture, bank and config operations below.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// Comes from QuestionBankHelper.GetInstance rather than a constructor, so question count,
        /// import, delete, export and query all act on the same bank object.
        /// </summary>
        private readonly QuestionBankHelper _questionBankHelper;
        private readonly OcrHelper _ocrHelper;
        private readonly ScreenCaptureHelper _screenCaptureHelper;
        /// <summary>
        /// Can be replaced at run time: BtnToggleAnswer_Click and CaptureAndAnswer create a new one
        /// whenever the current one is null or disposed.
        /// </summary>
        private AnswerDisplayForm _answerDisplayForm;
        /// <summary>
        /// Outline window for the selected region; its RegionChanged event feeds moved or resized
        /// regions back into _selectedCaptureRegion.
        /// </summary>
        private CaptureRegionForm _captureRegionForm;
        /// <summary>
        /// Rectangle.Empty (all four values zero) means no region has been chosen; the toggle
        /// button then refuses to act, and CaptureAndAnswer captures the whole primary screen
        /// instead.
        /// </summary>
        private Rectangle _selectedCaptureRegion = Rectangle.Empty;
        /// <summary>
        /// Gates both the shortcut key in ProcessCmdKey and the capture button; it is never written
        /// to the config file.
        /// </summary>
        private bool _isCaptureEnabled = false;
        private readonly string _configFilePath;
        /// <summary>
        /// Compared with the full KeyData, modifiers included, so F1 and Ctrl+F1 are different
        /// shortcuts; replaced by LoadConfig or by the capture in ShortcutValueLabel_Click.
        /// </summary>
        private Keys _shortcutKey = Keys.F1;

        public MainForm()
        {
            // Must run first: UpdateStatusLabel, UpdateQuestionCount, UpdateShortcutDisplay and
            // LoadConfig all locate controls with Controls.Find and would find nothing before the
            // layout exists.
            InitializeCustomComponents();
            // The bank is read before any UI needs it, so UpdateQuestionCount a few lines down can
            // show the real count instead of the placeholder 0.
            _questionBankHelper = QuestionBankHelper.GetInstance();
            _ocrHelper = new OcrHelper();
            _screenCaptureHelper = new ScreenCaptureHelper();
            _answerDisplayForm = new AnswerDisplayForm();
            _captureRegionForm = new CaptureRegionForm();
            
            // 订阅区域选择窗口的事件
            _captureRegionForm.RegionChanged += (sender, newRegion) =>
            {
                // 更新主窗口的选区
                _selectedCaptureRegion = newRegion;
                // Each move or resize of the outline window is written straight to the config file
                // through SaveCaptureRegionToConfig, so the stored region tracks what is on
                // screen.
                UpdateStatusLabel($"选区已更新: 左上角({newRegion.X}, {newRegion.Y}), 宽度: {newRegion.Width}, 高度: {newRegion.Height}", Color.Blue);
                
                // 自动保存设置到配置文件
                SaveCaptureRegionToConfig();
            };
            
            // 初始化配置文件路径
            _configFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app_config.json");
            
            // 加载配置
            _selectedCaptureRegion = LoadCaptureRegionFromConfig();
            // Capture always starts disabled, whatever was loaded, so the shortcut does nothing
            // until the enable button is pressed.
            _isCaptureEnabled = false;
            
            // Replaces the "当前题库数量: 0" placeholder text in all three status labels with the actual
            // bank size.
            UpdateQuestionCount();
            
            // 显示已加载的截图区域信息
            if (_selectedCaptureRegion != Rectangle.Empty)
            {
                // The green message is itself replaced by the question count three seconds later
                // through the timer in UpdateStatusLabel.
                UpdateStatusLabel($"已加载保存的截图区域: 左上角({_selectedCaptureRegion.X}, {_selectedCaptureRegion.Y}), 宽度: {_selectedCaptureRegion.Width}, 高度: {_selectedCaptureRegion.Height}", Color.Green);
            }
        }

        /// <summary>
        /// Builds all controls in code: a padded white panel holding a TabControl with settings,
        /// bank, application and about pages, each laid out with a single-column TableLayoutPanel.
        /// Controls that other methods update are given Names rather than fields.
        /// </summary>
        private void InitializeCustomComponents()
        {
            // 设置窗体属性
            this.Text = "截屏答题程序";
            // Fixed starting size; the 480-pixel width leaves room for the 200-pixel buttons
            // centred by Anchor None inside 100% columns.
            this.Size = new Size(480, 780);
            this.StartPosition = FormStartPosition.CenterScreen;
            
            // 创建主面板
            var mainPanel = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(10),
                BackColor = Color.White
            };
            this.Controls.Add(mainPanel);

            // 创建选项卡控制
            var tabControl = new TabControl
            {
                Dock = DockStyle.Fill,
                Font = new Font("Microsoft YaHei", 10),
                SelectedIndex = 2 // 默认选中"应用区域"选项卡
            };
            mainPanel.Controls.Add(tabControl);

            // 创建选项卡页面
            var settingsTab = new TabPage("设置");
            var bankTab = new TabPage("题库管理");
            var applicationTab = new TabPage("应用区域");
            var aboutTab = new TabPage("关于");
            
            tabControl.Controls.Add(settingsTab);
            tabControl.Controls.Add(bankTab);
            tabControl.Controls.Add(applicationTab);
            tabControl.Controls.Add(aboutTab);

            // 确保所有选项卡都有白色背景
            settingsTab.BackColor = Color.White;
            bankTab.BackColor = Color.White;
            applicationTab.BackColor = Color.White;
            aboutTab.BackColor = Color.White;

            // 设置选项卡布局
            var settingsLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 6
            };
            // Fixed row heights of 70+70+50+150+50+50 = 440 pixels, so the settings page does not
            // stretch its rows when the window grows; the sixth row is left empty.
            settingsLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 70)); // 截图选择按钮
            settingsLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 70)); // 显示/隐藏选区按钮
            settingsLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 50)); // 窗口置顶设置
            settingsLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 150)); // 快捷键设置
            settingsLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 50)); // 状态标签
            settingsLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 50)); 
            settingsLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            settingsLayout.Padding = new Padding(10);
            settingsLayout.CellBorderStyle = TableLayoutPanelCellBorderStyle.None; // 取消边框
            settingsLayout.AutoSize = false; // 确保不会自动调整大小
            settingsTab.Controls.Add(settingsLayout);

            // 截图选择按钮
            var btnSelectRegion = new Button
            {
                Text = "截图选取设置",
                Dock = DockStyle.None,
                AutoSize = false,
                Font = new Font("Microsoft YaHei", 9, FontStyle.Regular),
                BackColor = Color.LightSkyBlue,
                ForeColor = Color.Black,
                Width = 200,
                Height = 50,
                MaximumSize = new Size(250, 60),
                MinimumSize = new Size(180, 45),
                Anchor = AnchorStyles.None
            };
            btnSelectRegion.Click += BtnSelectRegion_Click;
            // Column 0, row 0; Anchor None on the button centres it within its 70-pixel row
            // instead of stretching it.
            settingsLayout.Controls.Add(btnSelectRegion, 0, 0);

            // 显示/隐藏选区按钮
            var btnToggleRegion = new Button
            {
                Text = "显示/隐藏选区",
                Dock = DockStyle.None,
                AutoSize = false,
                Font = new Font("Microsoft YaHei", 9, FontStyle.Regular),
                BackColor = Color.Cyan,
                ForeColor = Color.Black,
                Width = 200,
                Height = 50,
                MaximumSize = new Size(250, 60),
                MinimumSize = new Size(180, 45),
                Anchor = AnchorStyles.None
            };
            // The outline can only be toggled once a region exists; otherwise the user only gets a
            // red prompt.
            btnToggleRegion.Click += (s, e) =>
            {
                if (_selectedCaptureRegion != Rectangle.Empty)
                {
                    _captureRegionForm.ToggleVisibility();
                    // Reads IsVisible after ToggleVisibility so the message reports the new state.
                    UpdateStatusLabel($"选区显示已{(_captureRegionForm.IsVisible ? "开启" : "关闭")}", Color.Blue);
                }
                else
                {
                    UpdateStatusLabel("请先选择截图区域", Color.Red);
                }
            };
            settingsLayout.Controls.Add(btnToggleRegion, 0, 1);

            // 窗口置顶设置
            var chkTopMost = new CheckBox
            {
                Text = "窗口置顶",
                Dock = DockStyle.None,
                AutoSize = true,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Microsoft YaHei", 10, FontStyle.Regular),
                Checked = false,
                Anchor = AnchorStyles.None,
                Name = "chkTopMost" // 添加名称以便后续搜索
            };
            chkTopMost.CheckedChanged += (s, e) =>
            {
                // Any change of the box, including one made by LoadConfig, rewrites the whole
                // config through SaveConfig, not only the on-top flag.
                this.TopMost = chkTopMost.Checked;
                // 应用置顶设置后保存配置
                SaveConfig();
            };
            settingsLayout.Controls.Add(chkTopMost, 0, 2);

            // 快捷键设置
            var shortcutGroup = new GroupBox
            {
                Text = "快捷键设置",
                Dock = DockStyle.Fill,
                BackColor = Color.White,
                Padding = new Padding(10, 20, 10, 20) // 左右间距10，上下间距20
            };
            // Two equal columns: the caption label on the left, the clickable shortcut value on
            // the right.
            var shortcutLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1
            };
            shortcutLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            shortcutLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            shortcutLayout.Padding = new Padding(5);
            shortcutGroup.Controls.Add(shortcutLayout);
            settingsLayout.Controls.Add(shortcutGroup, 0, 3); // 调整位置到第四行

            // 快捷键设置项 - 截图答题快捷键
            var lblShortcut = new Label
            {
                Text = "截图答题快捷键:",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleRight,
                Font = new Font("Microsoft YaHei", 10, FontStyle.Regular),
                ForeColor = Color.Black,
                Padding = new Padding(0, 10, 0, 10)
            };
            shortcutLayout.Controls.Add(lblShortcut, 0, 0);

            // "F1" matches the default _shortcutKey; the name shortcutValueLabel lets
            // UpdateShortcutDisplay find it after a shortcut is loaded from the config.
            var lblShortcutValue = new Label
            {
                Text = "F1",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Microsoft YaHei", 11, FontStyle.Bold),
                ForeColor = Color.Blue,
                Cursor = Cursors.Hand,
                BorderStyle = BorderStyle.FixedSingle,
                Padding = new Padding(10), // 左右10, 上下10
                Height = 40,
                Name = "shortcutValueLabel" // 用于后续更新
            };
            // Clicking the value, not a separate button, starts the key capture.
            lblShortcutValue.Click += ShortcutValueLabel_Click;
            shortcutLayout.Controls.Add(lblShortcutValue, 1, 0);
            
            // 创建状态栏
            var statusLabel = new Label
            {
                Text = "当前题库数量: 0",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Microsoft YaHei", 9, FontStyle.Regular),
                ForeColor = Color.Gray,
                Name = "statusLabel"
            };
            // This label and the two copies made for the other tabs share the name statusLabel, so
            // UpdateStatusLabel and UpdateQuestionCount update all three at once through
            // Controls.Find.
            settingsLayout.Controls.Add(statusLabel, 0, 4);

            // 设置题库管理选项卡布局
            var bankLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3
            };
            // Fixed row heights for the bank page: two 70-pixel button rows and a 50-pixel third
            // row.
            bankLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 70)); // 导入按钮行
            bankLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 70)); // 删除按钮行
            bankLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 50)); // 状态标签行
            bankLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            bankLayout.Padding = new Padding(10);
            bankLayout.CellBorderStyle = TableLayoutPanelCellBorderStyle.None; // 取消边框
            bankLayout.AutoSize = false; // 确保不会自动调整大小
            bankTab.Controls.Add(bankLayout);

            // 导入题库按钮
            var btnImportBank = new Button
            {
                Text = "导入题库",
                Dock = DockStyle.None,
                AutoSize = false,
                Font = new Font("Microsoft YaHei", 9, FontStyle.Regular),
                BackColor = Color.LightGreen,
                ForeColor = Color.Black,
                Width = 200,
                Height = 50,
                MaximumSize = new Size(250, 60),
                MinimumSize = new Size(180, 45),
                Anchor = AnchorStyles.None
            };
            btnImportBank.Click += BtnImportBank_Click;
            bankLayout.Controls.Add(btnImportBank, 0, 0);

            var btnDeleteBank = new Button
            {
                Text = "删除题库",
                Dock = DockStyle.None,
                AutoSize = false,
                Font = new Font("Microsoft YaHei", 9, FontStyle.Regular),
                BackColor = Color.IndianRed,
                ForeColor = Color.Black,
                Width = 200,
                Height = 50,
                MaximumSize = new Size(250, 60),
                MinimumSize = new Size(180, 45),
                Anchor = AnchorStyles.None
            };
            btnDeleteBank.Click += BtnDeleteBank_Click;
            bankLayout.Controls.Add(btnDeleteBank, 0, 1);

            // 导出题库按钮
            var btnExportBank = new Button
            {
                Text = "导出题库",
                Dock = DockStyle.None,
                AutoSize = false,
                Font = new Font("Microsoft YaHei", 9, FontStyle.Regular),
                BackColor = Color.Yellow,
                ForeColor = Color.Black,
                Width = 200,
                Height = 50,
                MaximumSize = new Size(250, 60),
                MinimumSize = new Size(180, 45),
                Anchor = AnchorStyles.None
            };
            btnExportBank.Click += BtnExportBank_Click;
            // Placed in row 2, the same cell the bank status label is added to next.
            bankLayout.Controls.Add(btnExportBank, 0, 2);

            // 题库管理选项卡中的状态标签
            bankLayout.Controls.Add(new Label { Text = statusLabel.Text, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Font = statusLabel.Font, ForeColor = statusLabel.ForeColor, Name = "statusLabel" }, 0, 2);
            
            // 设置应用选项卡布局
            var applicationLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 4
            };
            // Three 70-pixel rows for the capture buttons and a 50-pixel row for the status label
            // copy.
            applicationLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 70));
            applicationLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 70));
            applicationLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 70));
            applicationLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));
            applicationLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            applicationLayout.Padding = new Padding(10);
            applicationLayout.CellBorderStyle = TableLayoutPanelCellBorderStyle.None;
            applicationLayout.AutoSize = false;
            applicationTab.Controls.Add(applicationLayout);

            // 启用截图答题按钮
            var btnEnableCaptureAnswer = new Button
            {
                Text = "启用截图答题",
                Dock = DockStyle.None,
                AutoSize = false,
                Font = new Font("Microsoft YaHei", 9, FontStyle.Regular),
                BackColor = Color.YellowGreen,
                ForeColor = Color.Black,
                Width = 200,
                Height = 50,
                MaximumSize = new Size(250, 60),
                MinimumSize = new Size(180, 45),
                Anchor = AnchorStyles.None
            };
            // The handler flips _isCaptureEnabled and relabels this button through the sender
            // argument.
            btnEnableCaptureAnswer.Click += BtnEnableCaptureAnswer_Click;
            applicationLayout.Controls.Add(btnEnableCaptureAnswer, 0, 0); // Add to the first row

            // 立即截图识别按钮
            var btnCaptureAndAnswer = new Button
            {
                Text = "立即截图识别",
                Dock = DockStyle.None,
                AutoSize = false,
                Font = new Font("Microsoft YaHei", 9, FontStyle.Regular),
                BackColor = Color.Purple,
                ForeColor = Color.White,
                Width = 200,
                Height = 50,
                MaximumSize = new Size(250, 60),
                MinimumSize = new Size(180, 45),
                Anchor = AnchorStyles.None
            };
            // Button path into CaptureAndAnswer; it obeys the same enable flag as the shortcut in
            // ProcessCmdKey.
            btnCaptureAndAnswer.Click += (s, e) =>
            {
                if (_isCaptureEnabled)
                {
                    CaptureAndAnswer();
                }
                else
                {
                    UpdateStatusLabel("请先启用截图答题功能", Color.Red);
                }
            };
            applicationLayout.Controls.Add(btnCaptureAndAnswer, 0, 1); // Add to the second row

            // 显示/隐藏答案按钮
            var btnToggleAnswer = new Button
            {
                Text = "显示/隐藏答案",
                Dock = DockStyle.None,
                AutoSize = false,
                Font = new Font("Microsoft YaHei", 9, FontStyle.Regular),
                BackColor = Color.Orange,
                ForeColor = Color.Black,
                Width = 200,
                Height = 50,
                MaximumSize = new Size(250, 60),
                MinimumSize = new Size(180, 45),
                Anchor = AnchorStyles.None
            };
            // Shows or hides the answer window without running a capture.
            btnToggleAnswer.Click += BtnToggleAnswer_Click;
            applicationLayout.Controls.Add(btnToggleAnswer, 0, 2); // Add to the third row

            // Add a statusLabel to the applicationLayout
            var appStatusLabel = new Label
            {
                Text = statusLabel.Text,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = statusLabel.Font,
                ForeColor = statusLabel.ForeColor,
                Name = "statusLabel"
            };
            // Third status label; its text, font and colour are copied from the settings label at
            // build time, after which the name lookups keep them in step.
            applicationLayout.Controls.Add(appStatusLabel, 0, 3);

            // 关于选项卡布局
            var aboutLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3
            };
            aboutLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));
            aboutLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 70));
            aboutLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 30));
            aboutLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            aboutLayout.Padding = new Padding(20);
            aboutLayout.CellBorderStyle = TableLayoutPanelCellBorderStyle.None; // 取消边框
            aboutLayout.AutoSize = false; // 确保不会自动调整大小
            aboutTab.Controls.Add(aboutLayout);

            // 关于标题
            var lblAboutTitle = new Label
            {
                Text = "截屏答题程序",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Microsoft YaHei", 14, FontStyle.Bold),
                ForeColor = Color.Blue
            };
            aboutLayout.Controls.Add(lblAboutTitle, 0, 0);

            // 关于内容
            var aboutContent = "功能说明：\n\n1. 支持截图识别题目并显示答案\n2. 支持导入JSON和Excel格式的题库\n3. 支持手动选择和调整截图区域\n4. 支持快捷键操作\n5. 支持窗口置顶设置\n6. 支持相似题目匹配\n7. 支持7个选项的题目\n8. 支持选区显示/隐藏控制";
            // AutoSize false with Dock Fill lets the multi-line text wrap inside its 70% row
            // instead of growing the label.
            var lblAboutContent = new Label
            {
                Text = aboutContent,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.TopLeft,
                Font = new Font("Microsoft YaHei", 10, FontStyle.Regular),
                ForeColor = Color.Black,
                AutoSize = false,
                Padding = new Padding(10),
                BorderStyle = BorderStyle.FixedSingle
            };
            aboutLayout.Controls.Add(lblAboutContent, 0, 1);

            // 版权信息
            var copyright = "版权信息：\n\n本程序使用wcocr.dll进行OCR识别\n支持多种题库格式\n联系邮箱：support@contact.example";
            var lblCopyright = new Label
            {
                Text = copyright,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.BottomCenter,
                Font = new Font("Microsoft YaHei", 9, FontStyle.Italic),
                ForeColor = Color.Gray,
                Padding = new Padding(10)
            };
            aboutLayout.Controls.Add(lblCopyright, 0, 2);
        }

        /// <summary>
        /// Sets every status label back to the bank size in grey; it is the resting state that
        /// UpdateStatusLabel's timer returns to.
        /// </summary>
        private void UpdateQuestionCount()
        {
            // Queried each time, so the count reflects imports and deletes done since the last
            // update.
            int count = _questionBankHelper.GetQuestionCount();
            var countText = $"当前题库数量: {count}";
            
            // 更新所有状态标签
            foreach (Control c in this.Controls.Find("statusLabel", true))
            {
                // Find also returns non-Label controls with the same name; only Labels are
                // changed.
                if (c is Label lbl)
                {
                    lbl.Text = countText;
                    lbl.ForeColor = Color.Gray;
                }
            }
        }

        /// <summary>
        /// Shows a transient message in every status label, grey when no colour is given, then
        /// restores the question count three seconds later.
        /// </summary>
        private void UpdateStatusLabel(string text, Color? color = null)
        {
            foreach (Control c in this.Controls.Find("statusLabel", true))
            {
                if (c is Label lbl)
                {
                    lbl.Text = text;
                    lbl.ForeColor = color ?? Color.Gray;
                }
            }
            
            // 3秒后恢复显示题库数量
            var timer = new System.Windows.Forms.Timer();
            // 3000 ms is the three-second delay. Each call starts its own timer, so when two
            // messages are shown close together, the earlier timer resets the text about three
            // seconds after the first one.
            timer.Interval = 3000;
            // A System.Windows.Forms.Timer ticks on the UI thread, so the labels can be changed
            // here directly.
            timer.Tick += (sender, e) =>
            {
                // Stopping and disposing on the first tick makes the timer one-shot.
                timer.Stop();
                timer.Dispose();
                UpdateQuestionCount();
            };
            timer.Start();
        }

        // 更新快捷键显示
        private void UpdateShortcutDisplay()
        {
            // Searches the whole control tree for the value label; if it is not found, nothing is
            // updated and no error is raised.
            var controls = this.Controls.Find("shortcutValueLabel", true);
            if (controls.Length > 0 && controls[0] is Label shortcutValueLabel)
            {
                // Shows the text built from the current _shortcutKey, e.g. "Ctrl+F2".
                shortcutValueLabel.Text = GetShortcutText(_shortcutKey);
            }
        }

        /// <summary>
        /// Lets the user draw a region; a non-empty result becomes the stored region, is saved, and
        /// is outlined on screen.
        /// </summary>
        private void BtnSelectRegion_Click(object sender, EventArgs e)
        {
            // Rectangle.Empty from the selector is treated as a cancel and leaves the old region
            // untouched.
            var region = _screenCaptureHelper.ShowScreenCaptureSelector();
            if (region != Rectangle.Empty)
            {
                _selectedCaptureRegion = region;
                UpdateStatusLabel($"已选择截图区域: 左上角({region.X}, {region.Y}), 宽度: {region.Width}, 高度: {region.Height}", Color.Blue);
                
                // 保存设置到配置文件
                SaveCaptureRegionToConfig();
                
                // 显示选定区域（在选择截图区域后立即显示）
                _captureRegionForm.ShowRegion(region);
            }
        }

        /// <summary>
        /// Imports a JSON or .xlsx file into the bank chosen by extension, then refreshes the
        /// counts and reports how many questions were added.
        /// </summary>
        private void BtnImportBank_Click(object sender, EventArgs e)
        {
            using (var openFileDialog = new OpenFileDialog())
            {
                // The first entry combines both types; the later entries let the user narrow the
                // list to one type.
                openFileDialog.Filter = "所有支持的文件|*.json;*.xlsx|JSON文件|*.json|Excel文件|*.xlsx";
                openFileDialog.Title = "选择题库文件";

                if (openFileDialog.ShowDialog() == DialogResult.OK)
                {
                    try
                    {
                        int importedCount;
                        // The extension is lower-cased first, so "Bank.JSON" still takes the JSON
                        // path.
                        string extension = Path.GetExtension(openFileDialog.FileName).ToLower();
                        
                        if (extension == ".json")
                        {
                            // JSON is passed to the helper as a UTF-8 StreamReader; the using
                            // blocks close the file even if the import throws.
                            using (var fileStream = new FileStream(openFileDialog.FileName, FileMode.Open, FileAccess.Read))
                            using (var reader = new StreamReader(fileStream, Encoding.UTF8))
                            {
                                importedCount = _questionBankHelper.ImportQuestionBank(reader);
                            }
                        }
                        else if (extension == ".xlsx")
                        {
                            // Excel import gets the path itself and opens the file inside the
                            // helper.
                            importedCount = _questionBankHelper.ImportExcelQuestionBank(openFileDialog.FileName);
                        }
                        else
                        {
                            MessageBox.Show("不支持的文件类型", "导入失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            return;
                        }

                        // Counts are refreshed only after a successful import; a failure jumps to
                        // the catch blocks with the labels unchanged.
                        UpdateQuestionCount();
                        MessageBox.Show($"成功导入 {importedCount} 道题目到题库", "导入成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    catch (OutOfMemoryException ex)
                    {
                        // Listed before the general catch so a memory failure gets the advice to
                        // split the file into smaller ones.
                        MessageBox.Show($"导入题库失败: 文件过大，内存不足。建议将题库拆分为多个小文件后再导入。\n详细错误: {ex.Message}", "导入失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"导入题库失败: {ex.Message}", "导入失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
        }

        /// <summary>
        /// Clears the whole bank after a Yes/No confirmation; the labels are refreshed only when
        /// DeleteAllQuestions returns true.
        /// </summary>
        private void BtnDeleteBank_Click(object sender, EventArgs e)
        {
            var result = MessageBox.Show("确定要删除所有题库吗？此操作不可恢复。", "删除确认", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (result == DialogResult.Yes)
            {
                if (_questionBankHelper.DeleteAllQuestions())
                {
                    UpdateQuestionCount();
                    MessageBox.Show("题库已成功删除", "删除成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    MessageBox.Show("删除题库失败", "删除失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Writes the bank to a user-chosen JSON file, optionally with the answer-analysis field,
        /// and reports any failure in a message box.
        /// </summary>
        private void BtnExportBank_Click(object sender, EventArgs e)
        {
            try
            {
                // 检查题库是否为空
                if (_questionBankHelper.GetQuestionCount() == 0)
                {
                    MessageBox.Show("当前题库为空，无法导出", "导出提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // 创建保存文件对话框
                using (var saveFileDialog = new SaveFileDialog())
                {
                    saveFileDialog.Filter = "JSON文件|*.json";
                    saveFileDialog.Title = "导出题库";
                    // The suggested name embeds the current local time as 14 digits, year first
                    // down to seconds, so successive exports get distinct names.
                    saveFileDialog.FileName = "question_bank_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".json";

                    // Cancelling the save dialog ends the method with no file written and no
                    // message.
                    if (saveFileDialog.ShowDialog() == DialogResult.OK)
                    {
                        // 询问用户是否导出答案字段
                        bool includeAnswer = MessageBox.Show(
                            "是否导出答案解析字段？", 
                            "导出选项", 
                            MessageBoxButtons.YesNo, 
                            MessageBoxIcon.Question, 
                            MessageBoxDefaultButton.Button1) == DialogResult.Yes;
                        
                        // 导出题库
                        string exportData = _questionBankHelper.ExportQuestionBank(includeAnswer);
                        
                        // 写入文件
                        File.WriteAllText(saveFileDialog.FileName, exportData, Encoding.UTF8);
                        
                        // 通知用户导出成功
                        MessageBox.Show("题库已成功导出到文件：" + saveFileDialog.FileName, 
                                      "导出成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"导出题库失败：{ex.Message}", "导出失败", 
                              MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Toggles capture on or off; the flag changes even if sender is not a Button, but only a
        /// Button gets its text and colour swapped.
        /// </summary>
        private void BtnEnableCaptureAnswer_Click(object sender, EventArgs e)
        {
            // The flag flips before the UI update, so the branch below describes the new state.
            _isCaptureEnabled = !_isCaptureEnabled;
            var button = sender as Button;
            
            if (button != null)
            {
                if (_isCaptureEnabled)
                {
                    button.Text = "禁用截图答题";
                    button.BackColor = Color.Red;
                    UpdateStatusLabel("截图答题已启用，按F1键或点击按钮进行截图答题", Color.Green);
                }
                else
                {
                    button.Text = "启用截图答题";
                    button.BackColor = Color.YellowGreen;
                    UpdateStatusLabel("截图答题已禁用", Color.Orange);
                }
            }
        }

        private void BtnToggleAnswer_Click(object sender, EventArgs e)
        {
            // A form closed by the user is disposed, so IsDisposed tells a reusable window from
            // one that must be recreated.
            if (_answerDisplayForm != null && !_answerDisplayForm.IsDisposed)
            {
                // 如果窗体已存在且未关闭，切换显示/隐藏状态
                if (_answerDisplayForm.Visible)
                {
                    _answerDisplayForm.Hide();
                }
                else
                {
                    _answerDisplayForm.Show();
                }
            }
            else
            {
                // 如果窗体已关闭或不存在，创建新窗体
                _answerDisplayForm = new AnswerDisplayForm();
                // The new instance replaces the field, so later captures write into this window.
                _answerDisplayForm.Show();
            }
        }

        // 快捷键值标签点击事件处理
        private void ShortcutValueLabel_Click(object sender, EventArgs e)
        {
            // Starts capturing a new shortcut: KeyDown shows each key pressed with its modifiers,
            // and KeyUp commits the last one, saves the config and detaches both handlers.
            var label = sender as Label;
            if (label != null)
            {
                // 暂存原始快捷键值
                Keys originalKey = _shortcutKey;
                
                // 更改标签文本提示用户输入新快捷键
                label.Text = "请按新快捷键...";
                label.ForeColor = Color.Red;
                // Switches to a smaller font and red text while waiting; the KeyUp handler
                // restores size 11 and blue.
                label.Font = new Font("Microsoft YaHei", 10, FontStyle.Bold);
                
                // 临时启用窗体的键盘事件
                this.KeyPreview = true;
                
                // 存储捕获的快捷键
                Keys capturedKey = originalKey;
                // Shared by both closures; it lets only the first KeyUp commit even if further
                // events arrive before the handlers are removed.
                bool isCapturing = true;
                // Declared first and assigned afterwards so each lambda can unsubscribe itself and
                // its partner by reference.
                KeyEventHandler? keyDownHandler = null;
                KeyEventHandler? keyUpHandler = null;
                
                // 定义按键释放事件处理程序
                keyUpHandler = (s, ke) =>
                {
                    if (isCapturing)
                    {
                        // Releasing a key ends the capture: the key last pressed, with the
                        // modifiers held then, becomes the shortcut and is saved.
                        isCapturing = false;
                        // The last KeyDown value is committed; if no KeyDown arrived, capturedKey
                        // still holds the original key and the shortcut stays the same.
                        _shortcutKey = capturedKey;
                        // Removing both handlers ends the capture; KeyPreview stays on afterwards.
                        this.KeyDown -= keyDownHandler;
                        this.KeyUp -= keyUpHandler;
                        label.Text = GetShortcutText(capturedKey);
                        label.ForeColor = Color.Blue;
                        label.Font = new Font("Microsoft YaHei", 11, FontStyle.Bold);
                        // Writes the new key together with the current region and on-top flag,
                        // since SaveConfig always writes all three.
                        SaveConfig();
                        
                        // 阻止事件继续传播
                        ke.Handled = true;
                    }
                };
                
                // 定义按键按下事件处理程序
                keyDownHandler = (s, ke) =>
                {
                    if (isCapturing)
                    {
                        // 更新标签显示捕获的快捷键但不保存
                        capturedKey = ke.KeyData;
                        // KeyData carries the modifier flags: holding Ctrl and pressing F2 gives
                        // F2|Control, shown as "Ctrl+F2". Holding Ctrl alone shows
                        // "Ctrl+ControlKey".
                        label.Text = GetShortcutText(capturedKey);
                        
                        // 阻止事件继续传播
                        ke.Handled = true;
                    }
                };
                
                // 绑定事件
                this.KeyDown += keyDownHandler;
                // Subscribed only now, so the handlers see no key events from before the click.
                this.KeyUp += keyUpHandler;
            }
        }

        // 获取快捷键文本表示
        private string GetShortcutText(Keys shortcutKey)
        {
            // Builds text in the fixed order Ctrl, Shift, Alt, then the main key, e.g.
            // F5|Shift|Control becomes "Ctrl+Shift+F5" whatever order the keys were pressed in.
            string shortcutText = string.Empty;
            
            // 检查是否包含Ctrl键
            if ((shortcutKey & Keys.Control) == Keys.Control)
            {
                shortcutText += "Ctrl+";
            }
            
            // 检查是否包含Shift键
            if ((shortcutKey & Keys.Shift) == Keys.Shift)
            {
                shortcutText += "Shift+";
            }
            
            // 检查是否包含Alt键
            if ((shortcutKey & Keys.Alt) == Keys.Alt)
            {
                shortcutText += "Alt+";
            }
            
            // 获取主键名称
            Keys mainKey = shortcutKey & ~(Keys.Control | Keys.Shift | Keys.Alt);
            // Masking off the three modifier flags leaves the key code; a value made of modifiers
            // only yields text ending in "+", such as "Ctrl+".
            if (mainKey != Keys.None)
            {
                // The enum member name is used as is, so digit keys appear as "D1" and the numeric
                // pad as "NumPad1".
                shortcutText += mainKey.ToString();
            }
            
            // An empty string is returned only for Keys.None.
            return shortcutText;
        }

        // 快捷键识别
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // 检查是否是设置的快捷键
            if (keyData == _shortcutKey)
            {
                // 如果截图答题功能是启用的，则执行截图答题
                if(_isCaptureEnabled)
                {
                    CaptureAndAnswer();
                    return true; // 标记为已处理
                }
            }
            
            // Keys other than the shortcut, and the shortcut while capture is off, go to the base
            // class for normal handling.
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Runs one capture and lookup. OCR and the query run on the thread pool, while the awaits
        /// resume on the UI thread, so the answer window and title are changed on the UI thread.
        /// async void means exceptions must be caught here, so the catch below shows them in the
        /// answer window.
        /// </summary>
        private async void CaptureAndAnswer()
        {
            try
            {
                // 更新UI状态为处理中
                this.Text = "截屏答题程序 - 处理中...";
                
                // 获取截图区域
                Rectangle captureArea;
                // With no region selected, the whole primary screen is captured.
                if (_selectedCaptureRegion == Rectangle.Empty)
                {
                    captureArea = Screen.PrimaryScreen.Bounds;
                }
                else
                {
                    captureArea = _selectedCaptureRegion;
                }

                // The using spans both awaits, so the bitmap is disposed only after OCR has
                // finished with it.
                using (var capturedImage = _screenCaptureHelper.CaptureScreenRegion(captureArea))
                {
                    // 在后台线程中执行OCR识别
                    var recognizedText = await System.Threading.Tasks.Task.Run(() => 
                    {
                        // OCR runs on a pool thread so the window stays responsive; the image is
                        // not touched on the UI thread until the task finishes.
                        return _ocrHelper.RecognizeImage(capturedImage);
                    });
                    
                    string answer;
                    // Null or empty OCR output skips the query and shows a fixed failure message
                    // instead.
                    if (string.IsNullOrEmpty(recognizedText))
                    {
                        answer = "OCR识别失败，未能识别到文本";
                    }
                    else
                    {
                        // 在后台线程中执行答案查询
                        answer = await System.Threading.Tasks.Task.Run(() => 
                        {
                            // The query also runs on a pool thread.
                            return _questionBankHelper.QueryAnswer(recognizedText);
                        });
                    }

                    // 更新答案窗体（先显示再填入：Mono下未显示过的窗体会丢掉首行和颜色）
                    if (_answerDisplayForm != null && !_answerDisplayForm.IsDisposed)
                    {
                        // 显示答案窗体
                        if (!_answerDisplayForm.Visible)
                        {
                            _answerDisplayForm.Show();
                        }
                        
                        // The window is shown before the text is filled in; see the existing note
                        // above on why this order matters.
                        _answerDisplayForm.UpdateAnswer(answer);
                    }
                    else
                    {
                        _answerDisplayForm = new AnswerDisplayForm();
                        _answerDisplayForm.Show();
                        _answerDisplayForm.UpdateAnswer(answer);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors from capture, OCR or query land in the same answer window the normal path
                // uses, created if needed.
                if (_answerDisplayForm != null && !_answerDisplayForm.IsDisposed)
                {
                    if (!_answerDisplayForm.Visible)
                    {
                        _answerDisplayForm.Show();
                    }
                    _answerDisplayForm.UpdateAnswer($"处理失败: {ex.Message}");
                }
                else
                {
                    // This window is not stored in _answerDisplayForm, so a later capture does not
                    // reuse it.
                    var errorForm = new AnswerDisplayForm();
                    errorForm.Show();
                    errorForm.UpdateAnswer($"处理失败: {ex.Message}");
                }
            }
            finally
            {
                // Restores the title on success and on failure, undoing the "处理中" marker set at
                // the start.
                this.Text = "截屏答题程序";
            }
        }

        // 保存整个设置到JSON配置文件
        private void SaveConfig()
        {
            // Saves region, on-top flag and shortcut together. Any caller that changes one of them
            // rewrites the whole file from the current field values.
            try
            {
                // The anonymous object fixes the JSON shape that LoadConfig reads back:
                // CaptureRegion with X, Y, Width, Height, then IsTopMost and ShortcutKey.
                var config = new
                {
                    CaptureRegion = new
                    {
                        X = _selectedCaptureRegion.X,
                        Y = _selectedCaptureRegion.Y,
                        Width = _selectedCaptureRegion.Width,
                        Height = _selectedCaptureRegion.Height
                    },
                    IsTopMost = this.TopMost,
                    ShortcutKey = _shortcutKey.ToString()
                };
                
                // ShortcutKey is stored as the enum's ToString text, e.g. "F2, Control" for
                // Ctrl+F2, which Enum.TryParse in LoadConfig turns back into the same value.
                string jsonString = JsonConvert.SerializeObject(config, Formatting.Indented);
                // The file is overwritten in full each time.
                File.WriteAllText(_configFilePath, jsonString, Encoding.UTF8);
            }
            catch (Exception ex)
            {
                // Write failures are reported in the status labels and are not thrown to the
                // caller.
                UpdateStatusLabel($"保存配置失败: {ex.Message}", Color.Red);
            }
        }

        // 自动保存设置的触发函数
        private void SaveCaptureRegionToConfig()
        {
            // 编辑设置时自动保存
            SaveConfig();
        }

        // 从JSON配置文件加载设置
        private void LoadConfig()
        {
            // Reads app_config.json into the fields and controls. A missing file leaves all
            // defaults in place; a malformed file or one without CaptureRegion throws and is
            // reported in the status labels. Settings applied before the throw stay applied.
            try
            {
                // Nothing happens on first run, when no file has been saved yet.
                if (File.Exists(_configFilePath))
                {
                    string jsonString = File.ReadAllText(_configFilePath, Encoding.UTF8);
                    // Deserializing without a type gives a dynamic JObject, so a missing property
                    // is only noticed when the int or bool casts below run.
                    dynamic config = JsonConvert.DeserializeObject(jsonString);
                    
                    // 加载截图区域
                    _selectedCaptureRegion = new Rectangle(
                        (int)config.CaptureRegion.X,
                        (int)config.CaptureRegion.Y,
                        (int)config.CaptureRegion.Width,
                        (int)config.CaptureRegion.Height);
                        
                    // 如果有有效的区域，立即显示
                    if (_selectedCaptureRegion != Rectangle.Empty)
                    {
                        _captureRegionForm.ShowRegion(_selectedCaptureRegion);
                    }
                    
                    // 加载快捷键设置
                    if (config.ShortcutKey != null)
                    {
                        // The value is turned back into text first, so TryParse gets the same
                        // string SaveConfig wrote.
                        string keyString = config.ShortcutKey.ToString();
                        // A string that does not parse leaves _shortcutKey unchanged.
                        if (Enum.TryParse(keyString, out Keys newShortcutKey))
                        {
                            // The value label is updated here because it was built showing "F1"
                            // before the config was read.
                            _shortcutKey = newShortcutKey;
                            UpdateShortcutDisplay();
                        }
                    }
                    
                    // 加载置顶设置（在快捷键之后：勾选框的改变会保存整个配置）
                    if (config.IsTopMost != null)
                    {
                        this.TopMost = (bool)config.IsTopMost;
                        // The on-top flag is set on the form first; setting Checked then fires
                        // CheckedChanged and SaveConfig, which by now sees the loaded region and
                        // shortcut. If no control named chkTopMost exists, indexing [0] throws and
                        // the catch below reports it.
                        var chkTopMost = this.Controls.Find("chkTopMost", true)[0] as CheckBox;
                        if (chkTopMost != null)
                        {
                            chkTopMost.Checked = this.TopMost;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Load errors are shown but not rethrown, so the window still opens with whatever
                // settings were applied.
                UpdateStatusLabel($"加载配置失败: {ex.Message}", Color.Red);
            }
        }

        // 从配置文件加载设置
        private Rectangle LoadCaptureRegionFromConfig()
        {
            // LoadConfig stores the region in the field itself; this wrapper returns that field,
            // Rectangle.Empty when nothing was loaded.
            LoadConfig();
            return _selectedCaptureRegion;
        }

        /// <summary>
        /// Closes and disposes both auxiliary windows before the base class closes this one, so
        /// they do not stay on screen.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (_answerDisplayForm != null)
            {
                // Close on a form the user already closed is harmless here, and Dispose then frees
                // the window handle if it still exists.
                _answerDisplayForm.Close();
                _answerDisplayForm.Dispose();
            }
            
            if (_captureRegionForm != null)
            {
                _captureRegionForm.Close();
                _captureRegionForm.Dispose();
            }
            
            // Calling the base last lets FormClosing subscribers and the base logic run after the
            // child windows are gone.
            base.OnFormClosing(e);
        }
    }
}
