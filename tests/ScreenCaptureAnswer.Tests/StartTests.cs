/*
 * Opens the main window on a bank of two questions and checks its title, its four tab pages in
 * order, and the bank count in the status text.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace ScreenCaptureAnswer.Tests
{
    public class StartTests
    {
        [Fact]
        public void MainWindowOpensWithFourTabsAndTheBankCount()
        {
            TestEnvironment.BankWith(@"{""questions"":[
                {""type"":""Single"",""question"":""一"",""options"":[""甲"",""乙""],""answer"":""A""},
                {""type"":""TrueFalse"",""question"":""二"",""answer"":""TRUE""}]}");

            using (var form = new MainForm())
            {
                form.Show();
                // The predicate accepts any control, so this is the first TabControl found.
                var tabs = TestEnvironment.Find<TabControl>(form, t => true);

                Assert.Equal("截屏答题程序", form.Text);
                Assert.Equal(new[] { "设置", "题库管理", "应用区域", "关于" }, tabs.TabPages.Cast<TabPage>().Select(p => p.Text));
                Assert.All(form.Controls.Find("statusLabel", true), label => Assert.Equal("当前题库数量: 2", label.Text));
            }
        }
    }
}
