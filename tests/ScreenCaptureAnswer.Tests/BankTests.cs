/*
 * Exercises the program's one question bank through import, export, delete and query, after
 * TestEnvironment empties it or fills it from JSON. Questions use the JSON import format: a
 * questions array whose items have type, question, options, answer and an optional
 * answer_analysis. The tests fix the text QueryAnswer returns for each type. They also call three
 * private helpers by reflection to check how OCR text is split into a question and its options.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using OfficeOpenXml;
using Xunit;

namespace ScreenCaptureAnswer.Tests
{
    public class BankTests
    {
        /// <summary>
        /// Answer letters index the options in order, so B here is 北京. The analysis text lets the
        /// export test see whether analysis was written.
        /// </summary>
        private const string CapitalQuestion = @"{""type"":""Single"",""question"":""中华人民共和国的首都是哪个城市"",""options"":[""上海"",""北京"",""广州"",""深圳""],""answer"":""B"",""answer_analysis"":""北京是首都""}";

        /// <summary>
        /// One question of each of the four types; the TrueFalse and Short items have no options.
        /// </summary>
        private const string FourTypes = @"{""questions"":[" + CapitalQuestion + @",
            {""type"":""Multiple"",""question"":""下列哪些动物属于哺乳动物"",""options"":[""鲸鱼"",""鲨鱼"",""蝙蝠"",""麻雀""],""answer"":""AC""},
            {""type"":""TrueFalse"",""question"":""地球围绕太阳公转一周大约需要一年"",""answer"":""TRUE""},
            {""type"":""Short"",""question"":""简述水的沸点与气压的关系"",""answer"":""气压越低沸点越低""}]}";

        [Fact]
        public void JsonImportStoresValidQuestionsAndSkipsIncompleteOnes()
        {
            var bank = TestEnvironment.EmptyBank();
            // Of these six items only the first two are complete. The lowercase trueFalse is still
            // accepted, while a blank question, an empty type, an empty answer and the unknown
            // type Essay are each skipped.
            var json = @"{""questions"":[" + CapitalQuestion + @",
                {""type"":""trueFalse"",""question"":""水在零度结冰"",""answer"":""TRUE""},
                {""type"":""Single"",""question"":"" "",""options"":[""甲""],""answer"":""A""},
                {""type"":"""",""question"":""没有题型"",""answer"":""A""},
                {""type"":""Single"",""question"":""没有答案"",""options"":[""甲""],""answer"":""""},
                {""type"":""Essay"",""question"":""未知题型"",""answer"":""A""}]}";

            Assert.Equal(2, bank.ImportQuestionBank(new StringReader(json)));
            Assert.Equal(2, bank.GetQuestionCount());
            // Input that is not JSON is expected to import nothing and return 0 rather than throw.
            Assert.Equal(0, bank.ImportQuestionBank(new StringReader("not json")));

            // Five parameters a question: more than one statement may hold in Debian's SQLite (250,000).
            var many = Enumerable.Range(0, 50001).Select(i => @"{""type"":""Single"",""question"":""第" + i + @"题"",""options"":[""甲"",""乙""],""answer"":""A""}");
            // 50,001 × 5 = 250,005 parameters, just past the 250,000 named above, so every
            // question of an import this large must still be stored.
            Assert.Equal(50001, bank.ImportQuestionBank(new StringReader(@"{""questions"":[" + string.Join(",", many) + "]}")));
            // The two stored earlier plus 50,001.
            Assert.Equal(50003, bank.GetQuestionCount());
        }

        [Fact]
        public void ExcelImportReadsChineseTypeNamesAndSevenOptions()
        {
            var bank = TestEnvironment.EmptyBank();
            var path = Path.Combine(Path.GetTempPath(), "bank-" + System.Guid.NewGuid().ToString("N") + ".xlsx");
            using (var package = new ExcelPackage())
            {
                var sheet = package.Workbook.Worksheets.Add("题库");
                // Columns are type, question, options A to G, answer and analysis. Both full type
                // names such as 多选题 and short ones such as 单选 appear, and the last row ends after
                // two options with no answer cell.
                object[][] rows =
                {
                    new object[] { "题型", "题目", "A", "B", "C", "D", "E", "F", "G", "答案", "解析" },
                    new object[] { "多选题", "下列哪些是彩虹的颜色", "红", "橙", "黄", "绿", "青", "蓝", "紫", "ABCDEFG", "七色" },
                    new object[] { "单选", "一年有几个季节", "三个", "四个", null, null, null, null, null, "B" },
                    new object[] { "判断", "太阳从东方升起", null, null, null, null, null, null, null, "TRUE" },
                    new object[] { "简答", "简述光合作用", null, null, null, null, null, null, null, "植物利用光能合成有机物" },
                    new object[] { "作文", "未知题型", null, null, null, null, null, null, null, "A" },
                    new object[] { "单选", "没有答案", "甲", "乙" },
                };
                for (int r = 0; r < rows.Length; r++)
                    for (int c = 0; c < rows[r].Length; c++)
                        sheet.Cells[r + 1, c + 1].Value = rows[r][c];
                package.SaveAs(new FileInfo(path));
            }

            // Four rows load; the 作文 row has an unknown type and the last row has no answer.
            Assert.Equal(4, bank.ImportExcelQuestionBank(path));
            var exported = JObject.Parse(bank.ExportQuestionBank())["questions"];
            // Export keeps the import order and writes the English type names of the JSON format.
            Assert.Equal(new[] { "Multiple", "Single", "TrueFalse", "Short" }, exported.Select(q => (string)q["type"]));
            Assert.Equal(new[] { "红", "橙", "黄", "绿", "青", "蓝", "紫" }, exported[0]["options"].Select(o => (string)o));
            Assert.Equal("ABCDEFG", (string)exported[0]["answer"]);
            File.Delete(path);
        }

        [Fact]
        public void ExportWritesTheImportFormatWithOrWithoutAnalysis()
        {
            var bank = TestEnvironment.BankWith(FourTypes);

            var withAnalysis = bank.ExportQuestionBank(true);
            var withoutAnalysis = bank.ExportQuestionBank(false);

            Assert.Contains("北京是首都", withAnalysis);
            Assert.DoesNotContain("北京是首都", withoutAnalysis);
            bank.DeleteAllQuestions();
            // Re-importing the export written without analysis must give back all four questions,
            // so that export is in the import format.
            Assert.Equal(4, bank.ImportQuestionBank(new StringReader(withoutAnalysis)));
            Assert.Contains("B. [CORRECT]北京", bank.QueryAnswer("中华人民共和国的首都是哪个城市"));
        }

        [Fact]
        public void DeleteEmptiesTheBankAndReportsAnEmptyOne()
        {
            var bank = TestEnvironment.BankWith(FourTypes);

            // Deleting returns true when questions were removed and false when the bank was
            // already empty.
            Assert.True(bank.DeleteAllQuestions());
            Assert.Equal(0, bank.GetQuestionCount());
            Assert.False(bank.DeleteAllQuestions());
        }

        [Fact]
        public void QueryAnswerMarksTheCorrectOptionsOfEachType()
        {
            var bank = TestEnvironment.BankWith(FourTypes);

            // The OCR text keeps the full-width question mark and runs the lettered options onto
            // one line, yet it must still match the stored question.
            var ocrText = "中华人民共和国的首都是哪个城市？ A. 上海 B. 北京 C. 广州 D. 深圳";
            var single = bank.QueryAnswer(ocrText);
            // Correct options get [CORRECT] before their text. Line ends are normalised so the
            // comparison holds whatever Environment.NewLine is.
            Assert.Equal("单选题\r\n问题: 中华人民共和国的首都是哪个城市\r\n选项:\r\nA. 上海\r\nB. [CORRECT]北京\r\nC. 广州\r\nD. 深圳\r\n答案: B",
                single.Replace(System.Environment.NewLine, "\r\n"));
            // The options come back without their letters, and the question part keeps its
            // question mark.
            var cleaned = TestEnvironment.Call(bank, "CleanOCRText", ocrText);
            Assert.Equal(new[] { "上海", "北京", "广州", "深圳" }, (System.Collections.Generic.List<string>)TestEnvironment.Call(bank, "ExtractOptionsFromOCRText", cleaned));
            Assert.Equal("中华人民共和国的首都是哪个城市？", TestEnvironment.Call(bank, "ExtractPureQuestionContent", cleaned));

            var multiple = bank.QueryAnswer("下列哪些动物属于哺乳动物");
            Assert.StartsWith("多选题", multiple);
            Assert.Contains("A. [CORRECT]鲸鱼", multiple);
            Assert.Contains("B. 鲨鱼", multiple);
            Assert.Contains("C. [CORRECT]蝙蝠", multiple);
            // Several answer letters are joined with 、.
            Assert.EndsWith("答案: A、C", multiple);

            var trueFalse = bank.QueryAnswer("地球围绕太阳公转一周大约需要一年");
            Assert.StartsWith("判断题", trueFalse);
            // A TRUE answer is shown as ✅.
            Assert.EndsWith("答案: ✅", trueFalse);

            var shortAnswer = bank.QueryAnswer("简述水的沸点与气压的关系");
            Assert.StartsWith("简答题", shortAnswer);
            Assert.EndsWith("答案: 气压越低沸点越低", shortAnswer);
        }

        [Fact]
        public void QueryAnswerWithoutTextOrWithoutAMatch()
        {
            var bank = TestEnvironment.EmptyBank();

            // Empty text and a question missing from the bank each give their own message instead
            // of an answer.
            Assert.Equal("识别到的问题为空", bank.QueryAnswer(""));
            Assert.Equal("题库中未找到相关答案", bank.QueryAnswer("中华人民共和国的首都是哪个城市"));
        }
    }
}
