/*
 * Starts the app on an STA thread: applies configuration, then runs MainForm until closed.
 */
using System;
using System.Windows.Forms;

namespace ScreenCaptureAnswer;

static class Program
{
    [STAThread]
    static void Main()
    {
        // 初始化应用程序配置
        ApplicationConfiguration.Initialize();
        
        // 运行主窗体
        Application.Run(new MainForm());
    }
}
