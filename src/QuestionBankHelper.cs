/*
 * Imports question banks from JSON or from the first sheet of an Excel workbook, validates each
 * entry, and hands the entries that pass to DbHelper in one batch. It also answers a question read
 * by OCR. QueryAnswer normalises the text with CleanOCRText, derives keywords, and passes both to
 * FindBestMatch. FindBestMatch narrows the candidates through a chain of database searches, then
 * scores each one with a weighted blend of keyword, edit-distance, Jaccard and cosine measures
 * plus an option bonus. FormatAnswer renders the winner, and every stage appends to one log file
 * through the shared instance returned by GetInstance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using OfficeOpenXml;

namespace ScreenCaptureAnswer
{
    /// <summary>
    /// Callers must go through GetInstance because the constructor is private; the shared instance
    /// keeps one DbHelper and one log path for as long as the static field holds it.
    /// </summary>
    public class QuestionBankHelper
    {
        /// <summary>
        /// Created lazily on the first GetInstance call and reused afterwards.
        /// </summary>
        private static QuestionBankHelper _instance;
        private readonly DbHelper _dbHelper;
        /// <summary>
        /// Absolute path of question_bank_log.txt in the application's base directory; WriteLog
        /// only appends to it and never truncates it.
        /// </summary>
        private readonly string _logFilePath;

        /// <summary>
        /// The log path is assigned before the first WriteLog call because WriteLog needs
        /// _logFilePath to be set.
        /// </summary>
        private QuestionBankHelper()
        {
            _dbHelper = new DbHelper();
            _logFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "question_bank_log.txt");
            WriteLog("QuestionBankHelper initialized");
        }

        /// <summary>
        /// 获取题库助手实例（单例模式）
        /// </summary>
        /// <returns>题库助手实例</returns>
        public static QuestionBankHelper GetInstance()
        {
            // The first call builds the instance and later calls return that same object, so
            // DbHelper and the log path are set up only once.
            if (_instance == null)
            {
                _instance = new QuestionBankHelper();
            }
            return _instance;
        }

        /// <summary>
        /// 写入日志
        /// </summary>
        /// <param name="message">日志消息</param>
        private void WriteLog(string message)
        {
            try
            {
                // Each entry is one line prefixed with a local timestamp in yyyy-MM-dd
                // HH:mm:ss.fff form.
                string logEntry = $"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")}] {message}\n";
                File.AppendAllText(_logFilePath, logEntry, Encoding.UTF8);
            }
            catch (Exception ex)
            {
                // 忽略日志写入错误
                Console.WriteLine("日志写入失败: " + ex.Message);
                // Every write failure ends here: the message goes to the console and the exception
                // is not rethrown, so logging never interrupts importing or matching.
                Console.WriteLine("日志内容: " + message);
            }
        }

        /// <summary>
        /// 导入题库
        /// </summary>
        /// <param name="textReader">JSON文本读取器</param>
        /// <returns>导入的题目数量</returns>
        public int ImportQuestionBank(TextReader textReader)
        {
            // A null reader imports nothing and is not logged.
            if (textReader == null)
            {
                return 0;
            }

            int importedCount = 0;
            try
            {
                // The whole stream is read into memory before parsing, so the reader is consumed
                // even when deserialisation then fails.
                string json = textReader.ReadToEnd();
                // Malformed JSON throws here and is caught below, giving 0. A "questions" value of
                // null leaves Questions null, which the next check guards against.
                QuestionBank questionBank = JsonConvert.DeserializeObject<QuestionBank>(json);
                if (questionBank != null && questionBank.Questions != null)
                {
                    var validQuestions = new List<Question>();
                    // Entries are checked one at a time; a failing entry is logged and skipped
                    // while the rest continue, so one bad record does not abort the import.
                    foreach (var question in questionBank.Questions)
                    {
                        // 检查必填字段
                        if (string.IsNullOrWhiteSpace(question.QuestionText))
                        {
                            WriteLog("跳过无效问题：question字段为空");
                            continue;
                        }

                        if (string.IsNullOrWhiteSpace(question.TypeStr))
                        {
                            WriteLog("跳过无效问题：type字段为空");
                            continue;
                        }

                        // 转换题型
                        try
                        {
                            // Parsing ignores case, so "single" and "Single" give the same member,
                            // and Enum.Parse also accepts numeric strings. Unknown names throw and
                            // are caught just below, which skips only this entry.
                            question.Type = (QuestionType)Enum.Parse(typeof(QuestionType), question.TypeStr, true);
                        }
                        catch (Exception typeEx)
                        {
                            WriteLog("跳过无效问题：type值'" + question.TypeStr + "'无效，错误：" + typeEx.Message);
                            continue;
                        }

                        // Missing analysis and options are replaced with empty values before
                        // storage. This happens before the answer check, so an entry later dropped
                        // for an empty answer is still normalised.
                        if (question.AnswerAnalysis == null)
                        {
                            question.AnswerAnalysis = string.Empty;
                        }

                        if (question.Options == null)
                        {
                            question.Options = new List<string>();
                        }

                        // 检查答案字段
                        if (string.IsNullOrWhiteSpace(question.Answer))
                        {
                            WriteLog("跳过无效问题：answer字段为空");
                            continue;
                        }

                        validQuestions.Add(question);
                    }
                    // The database is called only when at least one entry passed. The count
                    // returned is whatever BatchInsertQuestions reports, not the number of valid
                    // entries.
                    if (validQuestions.Any())
                    {
                        importedCount = _dbHelper.BatchInsertQuestions(validQuestions);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from reading, parsing or inserting lands here. importedCount is
                // only assigned after a successful insert, so every failure returns 0.
                WriteLog("导入题库失败: " + ex.Message);
            }

            return importedCount;
        }

        /// <summary>
        /// 导入Excel格式的题库
        /// </summary>
        /// <param name="filePath">Excel文件路径</param>
        /// <returns>导入的题目数量</returns>
        public int ImportExcelQuestionBank(string filePath)
        {
            // A null or empty path returns 0 without touching the file system or the log.
            if (string.IsNullOrEmpty(filePath))
            {
                return 0;
            }

            int importedCount = 0;
            var questions = new List<Question>();

            try
            {
                // An exception while opening the workbook is caught by the outer handler and
                // returns 0.
                using (var package = new ExcelPackage(new FileInfo(filePath)))
                {
                    // Only the first worksheet is read, and its used range sets how many rows are
                    // scanned.
                    var worksheet = package.Workbook.Worksheets[0];
                    int rowCount = worksheet.Dimension.Rows;
                    int colCount = worksheet.Dimension.Columns;

                    // 从第二行开始读取（第一行是标题）
                    for (int row = 2; row <= rowCount; row++)
                    {
                        // Each row is parsed on its own. A row with an unusable type, empty text
                        // or empty answer is skipped silently, and a row that throws is logged and
                        // skipped, so neither stops the rest of the sheet. The expected columns
                        // are: 1 type, 2 question, 3–9 options, 10 answer, 11 analysis.
                        try
                        {
                            // 1. 题型（兼容中文）
                            string typeStr = worksheet.Cells[row, 1].Text.Trim();
                            // 转换中文题型为枚举值
                            string typeStrLower = typeStr.ToLower();
                            // Chinese type names are matched by substring, so "单选题" maps to Single
                            // and "判断题" maps to TrueFalse, and "简单" also maps to Short. Text
                            // containing none of these substrings is left unchanged for the enum
                            // parse below, so English names such as "multiple" still work.
                            if (typeStrLower.Contains("单选"))
                                typeStr = "Single";
                            else if (typeStrLower.Contains("多选"))
                                typeStr = "Multiple";
                            else if (typeStrLower.Contains("判断"))
                                typeStr = "TrueFalse";
                            else if (typeStrLower.Contains("简答") || typeStrLower.Contains("简单"))
                                typeStr = "Short";
                            
                            QuestionType type;
                            // Enum.TryParse ignores case here; a cell that is neither a member
                            // name nor an integer skips the row without logging.
                            if (!Enum.TryParse(typeStr, true, out type))
                            {
                                // 尝试直接解析整数
                                int typeInt;
                                if (int.TryParse(typeStr, out typeInt))
                                {
                                    type = (QuestionType)typeInt;
                                }
                                else
                                {
                                    continue; // 题型无效，跳过
                                }
                            }

                            // 2. 题目
                            string questionText = worksheet.Cells[row, 2].Text.Trim();
                            if (string.IsNullOrEmpty(questionText))
                            {
                                continue; // 题目为空，跳过
                            }

                            // 3. 选项（A-G，共7列）
                            var options = new List<string>();
                            // Options are read left to right from columns 3 to 9 and stop at the
                            // first blank cell, so an option placed after a gap is ignored. For
                            // example, C="北京", D="上海" and E blank give two options, while a blank
                            // column 3 gives an empty list.
                            for (int col = 3; col <= 9; col++) // A-G对应到3-9列
                            {
                                string option = worksheet.Cells[row, col].Text.Trim();
                                if (string.IsNullOrEmpty(option))
                                {
                                    break; // 选项结束
                                }
                                options.Add(option);
                            }

                            // 4. 答案（第10列）
                            string answer = worksheet.Cells[row, 10].Text.Trim();
                            // The answer in column 10 is required; the analysis in column 11 may
                            // be blank.
                            if (string.IsNullOrEmpty(answer))
                            {
                                continue; // 答案为空，跳过
                            }

                            // 5. 解析
                            string analysis = worksheet.Cells[row, 11].Text.Trim();

                            // 创建Question对象
                            var question = new Question
                            {
                                Type = type,
                                QuestionText = questionText,
                                Options = options,
                                Answer = answer,
                                AnswerAnalysis = analysis
                            };

                            questions.Add(question);
                        }
                        catch (Exception ex)
                        {
                            // Per-row failures are logged with the 1-based sheet row number.
                            WriteLog($"读取Excel行 {row} 失败: {ex.Message}");
                            continue;
                        }
                    }

                    if (questions.Any())
                    {
                        // The insert runs once after the whole scan, inside the using block, and
                        // the count is whatever DbHelper returns.
                        importedCount = _dbHelper.BatchInsertQuestions(questions);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure outside the per-row handler, including in the batch insert, returns
                // 0.
                WriteLog("导入Excel题库失败: " + ex.Message);
            }

            return importedCount;
        }

        /// <summary>
        /// 根据OCR识别的文本查询答案
        /// </summary>
        /// <param name="questionText">OCR识别的问题文本</param>
        /// <returns>格式化后的答案</returns>
        public string QueryAnswer(string questionText)
        {
            // Entry point for an OCR result. It always returns a display string: one of two fixed
            // Chinese messages or the output of FormatAnswer.
            WriteLog("=== QueryAnswer started ===");
            WriteLog("Original OCR text: " + questionText);
            
            // Null or empty text returns the fixed "empty question" message before any cleaning or
            // database access.
            if (string.IsNullOrEmpty(questionText))
            {
                WriteLog("OCR text is empty");
                WriteLog("=== QueryAnswer ended ===");
                return "识别到的问题为空";
            }

            // 清理OCR文本
            string cleanedQuestionText = CleanOCRText(questionText);
            // The same cleaned text feeds keyword extraction, matching and option extraction, so
            // all three see lowercase text with full-width brackets and punctuation.
            WriteLog("Cleaned OCR text: " + cleanedQuestionText);
            
            // 提取关键词
            var keywords = ExtractKeywords(cleanedQuestionText);
            WriteLog("Extracted keywords: " + string.Join(", ", keywords));
            
            // 查询最佳匹配
            Question bestMatch = FindBestMatch(cleanedQuestionText, keywords);
            
            if (bestMatch != null)
            {
                // The log preview keeps at most the first 50 characters of the stored question.
                WriteLog("Found best match: " + bestMatch.QuestionText.Substring(0, Math.Min(50, bestMatch.QuestionText.Length)) + "...");
                WriteLog("Best match answer: " + bestMatch.Answer);
                
                // 从原始OCR文本中提取选项
                var ocrOptions = ExtractOptionsFromOCRText(cleanedQuestionText);
                // Options are taken from the cleaned screen text so that FormatAnswer can try to
                // list the stored options in the order they appear on screen.
                WriteLog("Extracted OCR options: " + string.Join(", ", ocrOptions));

                // 格式化为易读样式
                string formattedAnswer = FormatAnswer(bestMatch, ocrOptions);
                WriteLog("Formatted answer: " + formattedAnswer);
                WriteLog("=== QueryAnswer ended ===");
                return formattedAnswer;
            }

            WriteLog("No matching question found in question bank");
            WriteLog("=== QueryAnswer ended ===");
            // Reached when FindBestMatch returns null, which happens only when there were no
            // candidates or every candidate scored zero.
            return "题库中未找到相关答案";
        }

        /// <summary>
        /// 清理OCR识别的文本，去除多余换行和空格
        /// </summary>
        /// <param name="text">原始文本</param>
        /// <returns>清理后的文本</returns>
        private string CleanOCRText(string text)
        {
            // Null and empty input both give an empty string, so callers never receive null.
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }
            
            // 先处理换行符，将连续的换行符替换为空格
            text = Regex.Replace(text, "\\n+", " ");
            // 然后处理多余的空格
            text = Regex.Replace(text, "\\s+", " ").Trim();
            
            // 统一选项格式
            // 统一各种括号类型
            text = text.Replace("(", "（").Replace(")", "）")
                       .Replace("[", "【").Replace("]", "】");
            
            // 统一括号内的空格
            text = Regex.Replace(text, "（\\s*）", "（）");
            
            // 处理OCR常见的错误字符
            text = text.Replace(';', '；').Replace('.', '。').Replace(',', '，').Replace('!', '！').Replace('?', '？');
            
            // Lowercasing comes last and touches only letters. Worked example: "Which (A) is
            // it?\nA.x" becomes "which （a） is it？ a。x". Every "." becomes "。", including inside
            // numbers, so "3.5" turns into "3。5". Comparisons stay consistent because
            // CalculateSimilarity and the option helpers run this same method on stored text.
            return text.ToLower();
        }

        /// <summary>
        /// 从文本中提取关键词
        /// </summary>
        /// <param name="text">文本</param>
        /// <returns>关键词列表</returns>
        private List<string> ExtractKeywords(string text)
        {
            // Keywords are runs of CJK ideographs or ASCII letters longer than one character that
            // are not whole stop words. Duplicates are kept, and the order follows the text.
            var keywords = new List<string>();
            
            // 停用词列表（无实际意义的词语）
            var stopWords = new HashSet<string>(new[] {
                "的", "了", "在", "等", "以下", "哪些", "哪个", "包括", "依据", "根据", "按照", "关于", 
                "对", "的话", "是", "有", "这", "那", "为", "以", "之", "来", "去", "也", "又", "还", "都",
                "则", "而", "就", "但", "却", "并", "且", "及", "于", "由", "至", "从", "向", "到", "被",
                "把", "将", "让", "使", "令", "给", "吗", "呢", "吧", "啊", "呀", "啦", "唉", "哦"
            });
            
            // 关键动词和连接词（保留）
            var importantWords = new HashSet<string>(new[] {
                "不是", "必须", "应当", "应该", "能够", "需要", "可以", "禁止", "不得", "允许"
            });
            
            // 简单的关键词提取逻辑
            // 按标点符号分割，保留重要连接词
            var segments = text.Split(new[] { '。', '，', '；', '？', '！', '、' }, StringSplitOptions.RemoveEmptyEntries);
            
            // Segments are split on full-width punctuation, which CleanOCRText produced from ASCII
            // marks. Each segment is then split on anything that is not an ideograph or ASCII
            // letter, so digits, spaces and brackets all act as separators. A run of Chinese
            // characters is never split further, so a stop word only removes a run that consists
            // of exactly that word.
            foreach (var segment in segments)
            {
                // 提取每个段落中的关键词，保留重要连接词
                var words = Regex.Split(segment, "[^\\u4e00-\\u9fa5a-zA-Z]+");
                foreach (var word in words)
                {
                    var trimmedWord = word.Trim();
                    if (!string.IsNullOrEmpty(trimmedWord))
                    {
                        // 保留重要词或不是停用词的词汇
                        if (importantWords.Contains(trimmedWord) || !stopWords.Contains(trimmedWord))
                        {
                            // Example: "下列哪个是首都？ a。北京" yields the segments "下列哪个是首都", " a" and
                            // "北京". The "a" is dropped as a single character, which leaves the
                            // keywords 下列哪个是首都 and 北京.
                            if (trimmedWord.Length > 1) // 忽略单个字符
                            {
                                keywords.Add(trimmedWord);
                            }
                        }
                    }
                }
            }
            
            // 如果没有足够的关键词，使用备选方法
            if (!keywords.Any() && text.Length > 5)
            {
                // 使用文本的前部分作为关键词
                keywords.Add(text.Substring(0, Math.Min(8, text.Length)));
            }
            
            // The list can be empty. Text of five characters or fewer with no qualifying word
            // returns nothing, while longer text falls back to its first eight characters as a
            // single keyword.
            return keywords;
        }
        
        /// <summary>
        /// 提取OCR文本中的纯题目内容（去除选项）
        /// </summary>
        /// <param name="cleanedOCRText">清理后的OCR文本</param>
        /// <returns>纯题目内容</returns>
        private string ExtractPureQuestionContent(string cleanedOCRText)
        {
            // 尝试通过常见的选项标记来分割题目和选项
            var questionContent = cleanedOCRText;
            
            // 尝试查找选项标记
            string[] optionPatterns = new[]
            {
                @"(?:^|\s)[A-Da-d][．.。）)][\s\S]*$", // A. B. C. D.
                @"(?:^|\s)（[A-Da-d]）[\s\S]*$", // （A）（B）（C）（D）
                @"(?:^|\s)\[[A-Da-d]\][\s\S]*$", // [A] [B] [C] [D]
                @"(?:^|\s)\d+[．.][\s\S]*$" // 1. 2. 3. 4.
            };
            
            // Each pattern deletes everything from the first option marker, at the start of the
            // text or after whitespace, to the end, so only the wording before the first option
            // survives. Example: "下列哪个是首都？ a。北京 b。上海" loses " a。北京 b。上海" to the first pattern and
            // becomes "下列哪个是首都？". Patterns run in sequence on the shrinking text, and text with no
            // marker comes back unchanged apart from trimming.
            foreach (var pattern in optionPatterns)
            {
                questionContent = Regex.Replace(questionContent, pattern, string.Empty, RegexOptions.Multiline);
            }
            
            // 去除首尾空白
            return questionContent.Trim();
        }
        
        /// <summary>
        /// 从OCR文本中提取选项
        /// </summary>
        /// <param name="cleanedOCRText">清理后的OCR文本</param>
        /// <returns>选项列表</returns>
        private List<string> ExtractOptionsFromOCRText(string cleanedOCRText)
        {
            // Five marker styles are tried in a fixed order, and the first style that matches at
            // all supplies every option. Styles are never mixed, and text with no match returns an
            // empty list.
            var options = new List<string>();
            
            // 匹配各种类型的选项格式
            // 1. A. B. C. D.
            var regex1 = new Regex(@"[A-Da-d][．.。]\s*(.+?)(?=(?:[A-Da-d][．.。]|$))", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            // Each capture runs lazily from one marker to the next marker of the same style or to
            // the end of the text. On "首都是 a。北京 b。上海" this gives "北京" and "上海". Because
            // CleanOCRText turns "." into "。", ASCII "A." markers arrive here as "a。". Any text
            // after the last option stays in the last capture.
            var matches1 = regex1.Matches(cleanedOCRText);
            if (matches1.Count > 0)
            {
                foreach (Match match in matches1)
                {
                    options.Add(match.Groups[1].Value.Trim());
                }
                return options;
            }
            
            // 2. A） B） C） D）
            var regex2 = new Regex(@"[A-Da-d]）\s*(.+?)(?=(?:[A-Da-d]）|$))", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            // Handles markers with a full-width closing parenthesis, which CleanOCRText produces
            // from an ASCII ")", for example "a)" becomes "a）".
            var matches2 = regex2.Matches(cleanedOCRText);
            if (matches2.Count > 0)
            {
                foreach (Match match in matches2)
                {
                    options.Add(match.Groups[1].Value.Trim());
                }
                return options;
            }
            
            // 3. (A)(B)(C)(D)
            var regex3 = new Regex(@"\([A-Da-d]\)\s*(.+?)(?=(?:\([A-Da-d]\)|$))", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            var matches3 = regex3.Matches(cleanedOCRText);
            if (matches3.Count > 0)
            {
                foreach (Match match in matches3)
                {
                    options.Add(match.Groups[1].Value.Trim());
                }
                return options;
            }
            
            // 4. a) b) ... g) 格式
            var regex4 = new Regex(@"[a-gA-G][）)]\s*(.+?)(?=[a-gA-G][）)]|$)", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            // Widens the letters to a–g and accepts either parenthesis form.
            var matches4 = regex4.Matches(cleanedOCRText);
            if (matches4.Count > 0)
            {
                foreach (Match match in matches4)
                {
                    options.Add(match.Groups[1].Value.Trim());
                }
                return options;
            }
            
            // 5. 支持纯中文标记后跟句号格式：（A）。、(A)。、【A】。、[A]。
            var regex5 = new Regex(@"(?:\（[A-Ga-g]\）[。．]|\([A-Ga-g]\)[。．]|\【[A-Ga-g]\】[。．]|\[[A-Ga-g]\][。．])\s*(.+?)(?=(?:\（[A-Ga-g]\）[。．]|\([A-Ga-g]\)[。．]|\【[A-Ga-g]\】[。．]|\[[A-Ga-g]\][。．])|$)", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            // Handles bracketed letters up to g followed by a full stop.
            var matches5 = regex5.Matches(cleanedOCRText);
            if (matches5.Count > 0)
            {
                foreach (Match match in matches5)
                {
                    options.Add(match.Groups[1].Value.Trim());
                }
                return options;
            }
            
            // 如果没有找到标准格式的选项，返回空列表
            return options;
        }

        /// <summary>
        /// 查找最佳匹配的题目
        /// </summary>
        /// <param name="cleanedOCRText">清理后的OCR文本</param>
        /// <param name="keywords">关键词列表</param>
        /// <returns>最佳匹配的题目</returns>
        private Question FindBestMatch(string cleanedOCRText, List<string> keywords)
        {
            // Returns the top-scoring candidate, or null when there are no candidates or every
            // score is zero. Candidates are gathered through up to four steps, each taken only
            // while the list is still empty: random keyword searches, the first keyword, an
            // eight-character prefix of the question wording, and finally the whole bank.
            WriteLog("=== FindBestMatch started ===");
            WriteLog("Cleaned OCR text: " + cleanedOCRText);
            WriteLog("Keywords: " + string.Join(", ", keywords));
            
            // highestScore starts at 0, and only a strictly greater score replaces the best. A
            // candidate scoring exactly 0 is therefore never chosen, and on a tie the earlier
            // candidate wins.
            Question bestMatch = null;
            double highestScore = 0;

            // 提取纯题目内容（去除选项）
            var pureQuestion = ExtractPureQuestionContent(cleanedOCRText);
            // Scoring compares only this wording, with the options removed, against the stored
            // questions; the full cleaned text is kept for option extraction.
            WriteLog("Pure question content: " + pureQuestion);

            // 第一步：使用关键词搜索题目，提高效率
            var candidateQuestions = new List<Question>();
            
            // 使用纯题目内容生成搜索关键词
            if (pureQuestion.Length > 5 && keywords.Any())
            {
                // Keyword searching requires more than five characters of question wording and at
                // least one keyword.
                WriteLog("Step 1: Using multi-keyword database search");
                
                // 生成多个关键词组合进行搜索
                // 最多分析10个关键词
                var maxKeywordsToAnalyze = Math.Min(10, keywords.Count);
                // 至少分析2个关键词，最多4个
                var keywordCountToSearch = Math.Max(2, Math.Min(4, maxKeywordsToAnalyze));
                
                // The search count is clamped to 2–4. With 7 keywords, min(10,7)=7, then
                // min(4,7)=4, then max(2,4)=4. With 1 keyword the result is 2, but Take can still
                // return only the one keyword that exists.
                WriteLog($"Selected {keywordCountToSearch} keywords from {maxKeywordsToAnalyze} available");
                
                // 从关键词中随机选择几个重要关键词进行搜索，提高覆盖率
                var selectedKeywords = keywords.Take(10).ToList();
                // 随机打乱顺序，确保每次搜索不偏向开头部分
                var random = new Random();
                // The first ten keywords are shuffled by sorting on random numbers, and the first
                // keywordCountToSearch are kept. Repeated queries for the same text can therefore
                // search different keywords and gather different candidates.
                var searchKeywords = selectedKeywords.OrderBy(x => random.Next()).Take(keywordCountToSearch).ToList();
                
                WriteLog("Selected keywords: " + string.Join(", ", searchKeywords));
                
                // 搜索每个关键词
                foreach (var keyword in searchKeywords)
                {
                    WriteLog($"Searching database with keyword: '{keyword}'");
                    var questions = _dbHelper.SearchQuestions(keyword);
                    WriteLog($"Found {questions.Count} questions for keyword: '{keyword}'");
                    
                    // 去重并添加到候选列表
                    var before = candidateQuestions.Count;
                    // Only questions whose Id is not already among the candidates are appended, so
                    // a question found by several keywords is scored once.
                    candidateQuestions.AddRange(questions.Where(q => !candidateQuestions.Any(cq => cq.Id == q.Id)));
                    var added = candidateQuestions.Count - before;
                    WriteLog($"Added {added} unique questions");
                    
                    // 控制候选题目数量，提高效率
                    if (candidateQuestions.Count > 150)
                    {
                        // The check runs after a whole result set is added, so the list can end
                        // above 150; the cap only stops further keyword searches.
                        WriteLog("Reached maximum candidate questions (150), stopping keyword search");
                        break;
                    }
                }

                WriteLog($"Total candidate questions after multi-keyword search: {candidateQuestions.Count}");
                
                // 如果没有找到候选题目，尝试直接用第一个关键词搜索
                if (!candidateQuestions.Any() && keywords.Any())
                {
                    // Reached only when every chosen keyword found nothing. It searches with the
                    // first keyword in text order, which may not have been among those chosen, and
                    // replaces the candidate list.
                    WriteLog("Step 2: Multi-keyword search returned no results, trying single keyword search with: '" + keywords.First() + "'");
                    candidateQuestions = _dbHelper.SearchQuestions(keywords.First());
                    WriteLog($"Found {candidateQuestions.Count} questions for single keyword");
                }
            }

            // 如果还是没有找到，尝试使用OCR文本的部分关键字搜索
            if (!candidateQuestions.Any() && pureQuestion.Length > 5)
            {
                // Runs when earlier steps were skipped or found nothing. Because pureQuestion must
                // be longer than five characters, the prefix has six to eight characters; for
                // "下列哪个是首都？" (8 characters) the prefix is the whole string.
                WriteLog("Step 3: Using original OCR text prefix for search");
                // 取OCR文本的前部分（不超过8个字符），避免OCR文本太长导致搜索失败
                var ocrPrefix = pureQuestion.Substring(0, Math.Min(8, pureQuestion.Length));
                WriteLog("Searching with OCR prefix: '" + ocrPrefix + "'");
                candidateQuestions = _dbHelper.SearchQuestions(ocrPrefix);
                WriteLog($"Found {candidateQuestions.Count} questions for OCR prefix");
            }

            // 如果还是没有候选题目，直接获取所有题目进行全面匹配
            if (!candidateQuestions.Any())
            {
                // The last resort scores the entire bank, and it is the only step that does not
                // depend on a search matching.
                WriteLog("Step 4: Database search returned no results, getting all questions");
                candidateQuestions = _dbHelper.GetAllQuestions();
                WriteLog($"Total questions in database: {candidateQuestions.Count}");
            }

            WriteLog($"Total candidate questions for similarity matching: {candidateQuestions.Count}");
            
            // 确保有候选题目
            if (!candidateQuestions.Any())
            {
                // Reached only when even GetAllQuestions returns nothing.
                WriteLog("No candidate questions found, returning null");
                WriteLog("=== FindBestMatch ended ===");
                return null;
            }
            
            int processedCount = 0;
            foreach (var question in candidateQuestions)
            {
                processedCount++;
                WriteLog($"Processing candidate question {processedCount}/{candidateQuestions.Count}");
                // Each candidate gets a content similarity in the range 0–1. Single- and
                // multiple-choice questions can add an option bonus of up to 0.3, so totals can
                // reach 1.3. A failure on one candidate is logged and that candidate is skipped.
                try
                {
                    // 计算题目内容相似度，仅使用纯题目内容进行匹配
                    double score = CalculateSimilarity(pureQuestion, question.QuestionText, keywords);
                    WriteLog($"Question: '{question.QuestionText.Substring(0, Math.Min(30, question.QuestionText.Length))}...' Content similarity: {score}");

                    // 对选择题，增加选项匹配加分，但权重降低
                    if (question.Type == QuestionType.Single || question.Type == QuestionType.Multiple)
                    {
                        // The options are re-extracted for each choice candidate from the same
                        // text, so the result is identical every time.
                        var ocrOptions = ExtractOptionsFromOCRText(cleanedOCRText);
                        if (ocrOptions.Any() && question.Options.Any())
                        {
                            double optionMatchScore = CalculateOptionMatching(ocrOptions, question.Options);
                            WriteLog($"Option match bonus: {optionMatchScore}");
                            score += optionMatchScore; // 选项匹配加分，权重降低
                        }
                    }

                    WriteLog($"Total score: {score}");
                    if (score > highestScore)
                    {
                        highestScore = score;
                        bestMatch = question;
                        WriteLog($"New best match found with score: {highestScore}");
                        WriteLog("Question: '" + bestMatch.QuestionText.Substring(0, Math.Min(50, bestMatch.QuestionText.Length)) + "...' Answer: " + bestMatch.Answer);
                    }
                }
                catch (Exception ex)
                {
                    WriteLog("Error processing question: " + ex.Message);
                    WriteLog("Stack trace: " + ex.StackTrace);
                }
            }
            
            WriteLog("=== FindBestMatch ended ===");
            WriteLog($"Highest score: {highestScore}");
            // The branch above the threshold and the branch below it both return bestMatch, so
            // 0.05 only changes the log line. The result is the top candidate whenever any scored
            // above zero.
            WriteLog("Match threshold: 0.05");

            // 降低相似度阈值，提升匹配率
            if (highestScore > 0.05)
            {
                WriteLog($"Match found with score {highestScore} > threshold 0.05");
                return bestMatch;
            }
            else if (bestMatch != null)
            {
                // 选择得分最高的题目，即使低于阈值也返回
                WriteLog($"No match above threshold, returning best match with score {highestScore}");
                return bestMatch;
            }

            WriteLog("No match found at all");
            return null;
        }

        /// <summary>
        /// 计算两个文本的相似度（含编辑距离算法）
        /// </summary>
        /// <param name="text1">文本1</param>
        /// <param name="text2">文本2</param>
        /// <param name="keywords">关键词列表</param>
        /// <returns>相似度（0-1）</returns>
        private double CalculateSimilarity(string text1, string text2, List<string> keywords)
        {
            // 空值检查
            if (string.IsNullOrEmpty(text1) || string.IsNullOrEmpty(text2))
            {
                // An empty side scores 0, so a stored question with empty text, or empty OCR
                // wording, cannot be selected.
                return 0;
            }
            
            // 清理文本，确保一致性
            text1 = CleanOCRText(text1);
            // Both sides are cleaned again so that stored text takes the same lowercase,
            // full-width form as the OCR side. Cleaning text that is already cleaned leaves it
            // unchanged.
            text2 = CleanOCRText(text2);
            
            // 1. 关键词匹配得分
            double keywordScore = CalculateKeywordMatchScore(text1, text2, keywords);
            
            // 2. 编辑距离相似度
            double editDistanceScore = CalculateEditDistanceSimilarity(text1, text2);
            
            // 3. Jaccard相似度（补充计算）
            double jaccardScore = CalculateJaccardSimilarity(text1, text2);
            
            // 4. 余弦相似度（补充计算）
            double cosineScore = CalculateCosineSimilarity(text1, text2);
            
            // 综合计算相似度，按权重分配
            double totalScore = (keywordScore * 0.4) + (editDistanceScore * 0.3) + (jaccardScore * 0.2) + (cosineScore * 0.1);
            
            // 确保分数在0-1之间
            totalScore = Math.Max(0, Math.Min(1, totalScore));
            
            // The weights 0.4, 0.3, 0.2 and 0.1 sum to 1, and each part lies in 0–1. Example:
            // keyword 0.5, edit 0.6, Jaccard 0.4 and cosine 0.8 give 0.2 + 0.18 + 0.08 + 0.08 =
            // 0.54. With an empty keyword list the keyword part is 0.
            WriteLog($"Similarity calculation: keywordMatch={keywordScore}, editDistance={editDistanceScore}, jaccard={jaccardScore}, cosine={cosineScore}, total={totalScore}");
            
            return totalScore;
        }
        
        /// <summary>
        /// 计算Jaccard相似度
        /// </summary>
        /// <param name="text1">文本1</param>
        /// <param name="text2">文本2</param>
        /// <returns>Jaccard相似度（0-1）</returns>
        private double CalculateJaccardSimilarity(string text1, string text2)
        {
            // Compares sets of distinct characters, so order and repeats are ignored; spaces and
            // punctuation count as characters too. "北京" against "北京市" shares 2 of 3 distinct
            // characters, giving 2/3.
            var set1 = new HashSet<char>(text1);
            var set2 = new HashSet<char>(text2);
            
            var intersection = set1.Intersect(set2).Count();
            var union = set1.Union(set2).Count();
            
            // The union is empty only when both strings are empty, which CalculateSimilarity
            // already excludes.
            return union > 0 ? (double)intersection / union : 0;
        }
        
        /// <summary>
        /// 计算余弦相似度
        /// </summary>
        /// <param name="text1">文本1</param>
        /// <param name="text2">文本2</param>
        /// <returns>余弦相似度（0-1）</returns>
        private double CalculateCosineSimilarity(string text1, string text2)
        {
            // Treats each text as a vector of character frequencies. For "北京" against "北京市" the
            // dot product is 2 and the magnitudes are √2 and √3, giving 2/√6 ≈ 0.816. Counts are
            // never negative, so the result lies in 0–1.
            var charCount1 = new Dictionary<char, int>();
            var charCount2 = new Dictionary<char, int>();
            
            foreach (var c in text1)
            {
                if (charCount1.ContainsKey(c))
                    charCount1[c]++;
                else
                    charCount1[c] = 1;
            }
            
            foreach (var c in text2)
            {
                if (charCount2.ContainsKey(c))
                    charCount2[c]++;
                else
                    charCount2[c] = 1;
            }
            
            double dotProduct = 0;
            foreach (var kvp in charCount1)
            {
                if (charCount2.ContainsKey(kvp.Key))
                    dotProduct += kvp.Value * charCount2[kvp.Key];
            }
            
            double magnitude1 = Math.Sqrt(charCount1.Values.Sum(v => v * v));
            double magnitude2 = Math.Sqrt(charCount2.Values.Sum(v => v * v));
            
            return (magnitude1 > 0 && magnitude2 > 0) ? dotProduct / (magnitude1 * magnitude2) : 0;
        }

        /// <summary>
        /// 计算关键词匹配得分
        /// </summary>
        /// <param name="text1">文本1</param>
        /// <param name="text2">文本2</param>
        /// <param name="keywords">关键词列表</param>
        /// <returns>关键词匹配得分（0-1）</returns>
        private double CalculateKeywordMatchScore(string text1, string text2, List<string> keywords)
        {
            // Returns the fraction of keywords found as substrings of the stored text; text1 is
            // not consulted. Keywords 下列哪个是首都 and 北京 against "北京是哪个国家的首都" find only 北京, giving
            // 0.5. Duplicate keywords are counted each time they appear.
            if (!keywords.Any())
            {
                return 0;
            }
            
            int matchCount = 0;
            foreach (var keyword in keywords)
            {
                if (text2.Contains(keyword))
                {
                    matchCount++;
                }
            }
            
            return (double)matchCount / keywords.Count;
        }

        /// <summary>
        /// 计算编辑距离相似度
        /// </summary>
        /// <param name="text1">文本1</param>
        /// <param name="text2">文本2</param>
        /// <returns>编辑距离相似度（0-1）</returns>
        private double CalculateEditDistanceSimilarity(string text1, string text2)
        {
            // Similarity is 1 minus the distance divided by the longer length, and the distance
            // never exceeds that length. "北京" against "北京市" has distance 1 and longer length 3,
            // giving ≈ 0.667.
            int maxLength = Math.Max(text1.Length, text2.Length);
            if (maxLength == 0)
            {
                return 1;
            }
            
            int distance = LevenshteinDistance(text1, text2);
            return 1 - ((double)distance / maxLength);
        }
        
        /// <summary>
        /// 计算Levenshtein距离
        /// </summary>
        /// <param name="text1">文本1</param>
        /// <param name="text2">文本2</param>
        /// <returns>Levenshtein距离</returns>
        private int LevenshteinDistance(string text1, string text2)
        {
            // Uses a dynamic-programming table of (len1+1)×(len2+1), where dp[i,j] is the fewest
            // edits turning the first i characters into the first j. Insertion, deletion and
            // substitution each cost 1, and time and memory grow with the product of the two
            // lengths.
            int len1 = text1.Length;
            int len2 = text2.Length;
            
            var dp = new int[len1 + 1, len2 + 1];
            
            // 初始化动态规划表
            for (int i = 0; i <= len1; i++)
            {
                dp[i, 0] = i;
            }
            
            for (int j = 0; j <= len2; j++)
            {
                dp[0, j] = j;
            }
            
            // 填充动态规划表
            for (int i = 1; i <= len1; i++)
            {
                for (int j = 1; j <= len2; j++)
                {
                    // A diagonal step is free when the characters are equal under ordinal
                    // comparison.
                    int cost = (text1[i - 1] == text2[j - 1]) ? 0 : 1;
                    dp[i, j] = Math.Min(Math.Min(dp[i - 1, j] + 1, dp[i, j - 1] + 1), dp[i - 1, j - 1] + cost);
                }
            }
            
            return dp[len1, len2];
        }

        /// <summary>
        /// 计算选项匹配得分
        /// </summary>
        /// <param name="ocrOptions">OCR文本中的选项</param>
        /// <param name="bankOptions">题库中的选项</param>
        /// <returns>选项匹配得分（0-0.3）</returns>
        private double CalculateOptionMatching(List<string> ocrOptions, List<string> bankOptions)
        {
            // Counts the OCR options that have at least one stored option with similarity above
            // 0.9. The break stops one OCR option from counting twice, though one stored option
            // can satisfy several OCR options. The result is the match count divided by the larger
            // list size, times 0.3, so lists of unequal length lower the bonus.
            int matchCount = 0;
            // Stored options are cleaned once here instead of inside the loop.
            var cleanedBankOptions = bankOptions.Select(option => CleanOCRText(option)).ToList();
            
            foreach (var ocrOption in ocrOptions)
            {
                var cleanedOcrOption = CleanOCRText(ocrOption);
                foreach (var bankOption in cleanedBankOptions)
                {
                    // 使用相似度而非精确匹配
                    var similarity = CalculateSimilarity(cleanedOcrOption, bankOption, new List<string>());
                    if (similarity > 0.9)
                    {
                        matchCount++;
                        break;
                    }
                }
            }
            
            // 计算选项匹配得分，权重为0.3
            int maxOptions = Math.Max(ocrOptions.Count, bankOptions.Count);
            // The zero guard matters only for direct calls; FindBestMatch calls this method only
            // when both lists are non-empty.
            return maxOptions > 0 ? (double)matchCount / maxOptions * 0.3 : 0;
        }

        /// <summary>
        /// 格式化答案
        /// </summary>
        /// <param name="question">问题对象</param>
        /// <param name="ocrOptions">OCR识别的选项</param>
        /// <returns>格式化后的答案</returns>
        private string FormatAnswer(Question question, List<string> ocrOptions)
        {
            // Builds a multi-line string: a type header, the question, the labelled options, and a
            // final "答案:" line with no trailing newline. For a single-choice question with options
            // 北京 and 上海 and answer "B", the lines read 单选题, 问题: …, 选项:, A. 北京, B. [CORRECT]上海, 答案:
            // B.
            StringBuilder formattedAnswer = new StringBuilder();
            
            // 添加题目类型标记
            switch (question.Type)
            {
                // Types outside these four cases get no header line.
                case QuestionType.Single:
                    formattedAnswer.AppendLine("单选题");
                    break;
                case QuestionType.Multiple:
                    formattedAnswer.AppendLine("多选题");
                    break;
                case QuestionType.TrueFalse:
                    formattedAnswer.AppendLine("判断题");
                    break;
                case QuestionType.Short:
                    formattedAnswer.AppendLine("简答题");
                    break;
            }

            // 添加题目内容
            formattedAnswer.AppendLine($"问题: {question.QuestionText}");

            // 添加选项（如果是单选或多选）
            if (question.Options != null && question.Options.Any() && question.Type != QuestionType.Short)
            {
                // Options are printed for every type except Short when options exist, which
                // includes TrueFalse questions that carry options.
                formattedAnswer.AppendLine("选项:");
                
                // 重新排序选项以匹配OCR识别的顺序
                var reorderedOptions = GetReorderedOptions(question.Options, ocrOptions);
                
                // Displayed letters follow the position in the reordered list, while correctness
                // is looked up by the option's stored position, so the [CORRECT] mark travels with
                // the option text.
                char optionLabel = 'A';
                for (int i = 0; i < reorderedOptions.Count; i++)
                {
                    var option = reorderedOptions[i];
                    // 检查选项是否为正确答案（只比较字母标签）
                    if (IsOptionCorrect(option, question.Options, question.Answer))
                    {
                        formattedAnswer.AppendLine($"{optionLabel}. [CORRECT]{option}");
                    }
                    else
                    {
                        formattedAnswer.AppendLine($"{optionLabel}. {option}");
                    }
                    optionLabel++;
                }
            }

            // 添加答案
            formattedAnswer.Append("答案: ");
            // The answer is compared with "TRUE" ignoring case; any other value shows the cross
            // mark.
            if (question.Type == QuestionType.TrueFalse)
            {
                // 判断题答案以Emoji显示
                formattedAnswer.Append(question.Answer.Equals("TRUE", StringComparison.OrdinalIgnoreCase) ? "✅" : "❌");
            }
            else if (question.Type == QuestionType.Short)
            {
                // 简答题直接显示答案文本
                formattedAnswer.Append(question.Answer);
            }
            else
            {
                // 选择题直接显示答案字母
                // 先构建正确答案标签字符串
                var correctLabels = new StringBuilder();
                // The same reordering is recomputed so that the answer letters match the letters
                // printed in the options list. With the stored order kept and answer "AC", this
                // prints "A、C".
                var reorderedOptions = GetReorderedOptions(question.Options, ocrOptions);
                char optionLabel = 'A';
                bool foundCorrect = false;
                
                for (int i = 0; i < reorderedOptions.Count; i++)
                {
                    var option = reorderedOptions[i];
                    if (IsOptionCorrect(option, question.Options, question.Answer))
                    {
                        if (foundCorrect)
                        {
                            correctLabels.Append("、");
                        }
                        correctLabels.Append(optionLabel);
                        foundCorrect = true;
                    }
                    optionLabel++;
                }
                
                // 确保答案不为空
                if (foundCorrect)
                {
                    // At least one option was flagged, so the letters replace the stored answer.
                    formattedAnswer.Append(correctLabels.ToString());
                }
                else
                {
                    // No option was flagged, for example because there are no options or no letter
                    // matched, so the stored answer text is printed as it is.
                    formattedAnswer.Append(question.Answer);
                }
            }

            return formattedAnswer.ToString();
        }

        /// <summary>
        /// 压缩长文本
        /// </summary>
        /// <param name="text">文本</param>
        /// <param name="maxLength">最大长度</param>
        /// <param name="suffixLength">后缀长度</param>
        /// <returns>压缩后的文本</returns>
        private string CompressLongText(string text, int maxLength, int suffixLength)
        {
            // Empty input gives an empty string, and text within maxLength is returned unchanged.
            // A 20-character text with maxLength 10 and suffixLength 3 keeps 10−3−3 = 4 leading
            // characters, then "...", then the last 3, for 10 characters in all. When the suffix
            // leaves no room, the prefix falls back to maxLength−3 and the full suffix is still
            // appended.
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }

            if (text.Length <= maxLength)
            {
                return text;
            }

            int prefixLength = maxLength - suffixLength - 3; // 3个点
            if (prefixLength <= 0)
            {
                prefixLength = maxLength - 3;
            }

            string prefix = text.Substring(0, prefixLength);
            string suffix = text.Substring(text.Length - suffixLength);

            return prefix + "..." + suffix;
        }

        /// <summary>
        /// 检查选项是否为正确答案
        /// </summary>
        /// <param name="option">选项内容</param>
        /// <param name="originalOptions">原始选项列表</param>
        /// <param name="answer">正确答案</param>
        /// <returns>是否为正确答案</returns>
        private bool IsOptionCorrect(string option, List<string> originalOptions, string answer)
        {
            // 找到选项在原始选项列表中的索引
            int optionIndex = originalOptions.IndexOf(option);
            // An option missing from the stored list, compared by string equality, is never marked
            // correct. For duplicate options IndexOf returns the first position, so both copies
            // share one label.
            if (optionIndex == -1)
            {
                return false;
            }

            // 将索引转换为字母标签（0 -> A, 1 -> B, ...）
            char optionLabel = (char)('A' + optionIndex);
            // The letter comes from the stored index (0→A, 2→C), and a match anywhere in the
            // answer ignoring case counts. So an answer of "AC" marks A and C, and "a" marks A.
            string optionLabelString = optionLabel.ToString();

            // 检查答案中是否包含这个字母标签
            return answer.IndexOf(optionLabelString, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// 重新排序选项以匹配OCR识别的顺序
        /// </summary>
        /// <param name="bankOptions">题库中的选项</param>
        /// <param name="ocrOptions">OCR识别的选项</param>
        /// <returns>重新排序后的选项</returns>
        private List<string> GetReorderedOptions(List<string> bankOptions, List<string> ocrOptions)
        {
            if (ocrOptions == null || !ocrOptions.Any())
            {
                // With no OCR options the stored list object itself is returned, not a copy.
                return bankOptions;
            }

            var reorderedOptions = new List<string>();

            // 按照OCR顺序匹配题库选项
            foreach (var ocrOption in ocrOptions)
            {
                var cleanedOcrOption = CleanOCRText(ocrOption);
                string matchedOption = null;
                double highestSimilarity = 0;

                // 找到最匹配的题库选项
                foreach (var bankOption in bankOptions)
                {
                    // Each stored option can be placed at most once; options already placed are
                    // skipped for later OCR options.
                    if (!reorderedOptions.Contains(bankOption))
                    {
                        // Similarity is computed with an empty keyword list, so only the
                        // edit-distance, Jaccard and cosine parts contribute.
                        double similarity = CalculateSimilarity(cleanedOcrOption, bankOption, new List<string>());
                        if (similarity > highestSimilarity)
                        {
                            highestSimilarity = similarity;
                            matchedOption = bankOption;
                        }
                    }
                }

                // 添加匹配的选项
                if (matchedOption != null && highestSimilarity > 0.8)
                {
                    // A stored option is placed in OCR order only when its best similarity exceeds
                    // 0.8.
                    reorderedOptions.Add(matchedOption);
                }
            }

            // 添加未匹配的选项（以防万一）
            foreach (var bankOption in bankOptions)
            {
                // Options still unplaced are appended in stored order, so every distinct stored
                // option appears exactly once in the result.
                if (!reorderedOptions.Contains(bankOption))
                {
                    reorderedOptions.Add(bankOption);
                }
            }

            return reorderedOptions;
        }

        /// <summary>
        /// 获取题库中题目数量
        /// </summary>
        /// <returns>题目数量</returns>
        public int GetQuestionCount()
        {
            // Delegates to DbHelper with no caching.
            return _dbHelper.GetQuestionCount();
        }

        /// <summary>
        /// 清空题库
        /// </summary>
        /// <returns>是否成功</returns>
        public bool DeleteAllQuestions()
        {
            int rowsAffected = _dbHelper.DeleteAllQuestions();
            // Returns false when no row was deleted, which includes a bank that was already empty.
            return rowsAffected > 0;
        }

        /// <summary>
        /// 导出题库为JSON格式
        /// </summary>
        /// <param name="exportAnalysis">是否导出答案解析：true 导出，false 不导出</param>
        /// <returns>导出的JSON字符串</returns>
        public string ExportQuestionBank(bool exportAnalysis = true)
        {
            // The output uses the same QuestionBank wrapper that ImportQuestionBank reads.
            var questions = _dbHelper.GetAllQuestions();
            
            // 如果不导出答案解析，则清空所有题目的AnswerAnalysis属性
            if (!exportAnalysis)
            {
                foreach (var question in questions)
                {
                    // The analysis is blanked on the fetched objects before serialisation.
                    question.AnswerAnalysis = string.Empty;
                }
            }
            
            var questionBank = new QuestionBank
            {
                Questions = questions
            };

            // The output is indented, and nulls and values equal to their type's default are left
            // out.
            return JsonConvert.SerializeObject(questionBank, Formatting.Indented, 
                new JsonSerializerSettings 
                { 
                    NullValueHandling = NullValueHandling.Ignore,
                    DefaultValueHandling = DefaultValueHandling.Ignore 
                });
        }
    }

    /// <summary>
    /// 题库类，用于表示整个题库
    /// </summary>
    public class QuestionBank
    {
        /// <summary>
        /// Questions starts as an empty list, so JSON without a "questions" key deserialises to an
        /// empty list. An explicit null still sets it to null, which is why ImportQuestionBank
        /// checks for null.
        /// </summary>
        [JsonProperty("questions", Required = Required.Default)]
        public List<Question> Questions { get; set; } = new List<Question>();
    }
}
