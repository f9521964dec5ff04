using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Xunit;

// The bank is one SQLite file and the program keeps one QuestionBankHelper, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ScreenCaptureAnswer.Tests
{
    /// <summary>
    /// Points the local application data folder at a temporary folder before the bank is first
    /// opened, so that no test touches a user's bank, and reaches the program's private members.
    /// </summary>
    internal static class TestEnvironment
    {
        public static readonly string ConfigPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app_config.json");

        static TestEnvironment()
        {
            var dataHome = Path.Combine(Path.GetTempPath(), "ScreenCaptureAnswer.Tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dataHome);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
        }

        /// <summary>The program's bank, emptied, with no saved settings left by an earlier test.</summary>
        public static QuestionBankHelper EmptyBank()
        {
            File.Delete(ConfigPath);
            var bank = QuestionBankHelper.GetInstance();
            bank.DeleteAllQuestions();
            return bank;
        }

        public static QuestionBankHelper BankWith(string json)
        {
            var bank = EmptyBank();
            bank.ImportQuestionBank(new StringReader(json));
            return bank;
        }

        /// <summary>Writes app_config.json as the program saves it, before a MainForm loads it.</summary>
        public static void SaveSettings(Rectangle region, bool topMost = false, string shortcut = "F1") =>
            File.WriteAllText(ConfigPath, new JObject
            {
                ["CaptureRegion"] = new JObject { ["X"] = region.X, ["Y"] = region.Y, ["Width"] = region.Width, ["Height"] = region.Height },
                ["IsTopMost"] = topMost,
                ["ShortcutKey"] = shortcut,
            }.ToString());

        /// <summary>Runs the message loop until the condition holds; fails after the timeout.</summary>
        public static void PumpUntil(Func<bool> condition, int timeoutMilliseconds = 30000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.ElapsedMilliseconds < timeoutMilliseconds, "timed out waiting for the program");
                Application.DoEvents();
                System.Threading.Thread.Sleep(20);
            }
        }

        public static T Field<T>(object target, string name) =>
            (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);

        public static object Call(object target, string name, params object[] arguments) =>
            target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.NonPublic)
                .First(m => m.Name == name && m.GetParameters().Length == arguments.Length)
                .Invoke(target, arguments);

        /// <summary>Clicks a control as the user does, on whichever tab it stands.</summary>
        public static void Click(Control control) => Call(control, "OnClick", EventArgs.Empty);

        public static T Find<T>(Control parent, Func<T, bool> match) where T : Control =>
            parent.Controls.Cast<Control>()
                .SelectMany(c => new[] { c as T }.Concat(new[] { Find(c, match) }))
                .FirstOrDefault(c => c != null && match(c));
    }
}
