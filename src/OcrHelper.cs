/*
 * Runs text recognition on a bitmap through the native wechat_ocr export in wcocr.dll.
 * RecognizeImage saves the image as a PNG at a fixed path next to the executable and passes that
 * path, plus the OCR executable and directory paths, to the native call. It then polls the shared
 * _resultReceived flag and, once set, hands _ocrResult to ParseOcrResult, which joins the
 * recognized text fragments. Every failure path logs to ocr_log.txt and returns an empty string
 * instead of throwing. The temp path and result fields are per instance and reset on each call, so
 * one instance serves one recognition at a time.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ScreenCaptureAnswer
{
    public partial class OcrHelper
    {
        // 微信OCR回调委托类型
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void OcrResultCallback(IntPtr result);
        
        // 微信OCR API声明 - 使用DLL中的wechat_ocr直接调用
        // 函数签名: int wechat_ocr(const wchar_t* ocr_exe, const wchar_t* wechat_dir, const char* imgfn, p_wechat_ocr_callback* callback, int mode=4)
        [DllImport("wcocr.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern bool wechat_ocr(
            [MarshalAs(UnmanagedType.LPWStr)] string ocr_exe,
            [MarshalAs(UnmanagedType.LPWStr)] string wechat_dir,
            [MarshalAs(UnmanagedType.LPStr)] string imgfn,
            OcrResultCallback callback,
            int mode = 4);

        /// <summary>
        /// Kept in a field so the delegate stays reachable while native code may still invoke it; a
        /// delegate passed only as a call argument can be garbage-collected once the call returns.
        /// </summary>
        private readonly OcrResultCallback _callback;
        /// <summary>
        /// Together with _resultReceived, this is shared between the callback side and
        /// RecognizeImage, which clears both before each call so an earlier result is not mistaken
        /// for the new one.
        /// </summary>
        private string _ocrResult = string.Empty;
        private bool _resultReceived = false;
        /// <summary>
        /// Fixed path, so each recognition overwrites the previous image.
        /// </summary>
        private readonly string _tempImagePath;
        private readonly string _ocrExePath;
        private readonly string _wechatDir;
        private readonly string _appDirectory;
        /// <summary>
        /// Passed explicitly as the mode argument, overriding the declaration's default of 4.
        /// </summary>
        private readonly int _ocrMode = 1; // 使用mode=1尝试OCR

        /// <summary>
        /// Only resolves paths and logs existence checks; missing files or directories are logged,
        /// never thrown, so construction always succeeds.
        /// </summary>
        public OcrHelper()
        {
            // 先初始化_appDirectory
            _appDirectory = AppDomain.CurrentDomain.BaseDirectory;
            // _appDirectory must be assigned before the first WriteLog, because WriteLog builds
            // the log path from it; a null directory would make Path.Combine throw and the message
            // would fall back to the console.
            WriteLog($"程序根目录: {_appDirectory}");
            
            // 设置本地OCR路径（使用绝对路径）
            _ocrExePath = Path.GetFullPath(Path.Combine(_appDirectory, "WeChatOCR.exe"));
            _wechatDir = Path.GetFullPath(Path.Combine(_appDirectory, "main"));
            _tempImagePath = Path.GetFullPath(Path.Combine(_appDirectory, "ocr_temp.png"));
            
            // The method group is converted to a delegate once here and reused for every native
            // call.
            _callback = OcrResultHandler;
            
            WriteLog("=== OCR初始化开始 ===");
            WriteLog($"OCR Exe绝对路径: {_ocrExePath}");
            WriteLog($"微信目录绝对路径: {_wechatDir}");
            WriteLog($"临时文件绝对路径: {_tempImagePath}");
            
            // 检查DLL文件是否存在
            string dllPath = Path.GetFullPath(Path.Combine(_appDirectory, "wcocr.dll"));
            WriteLog($"DLL文件绝对路径: {dllPath}");
            WriteLog($"DLL文件是否存在: {File.Exists(dllPath)}");

            InitializeOcrService();
        }

        /// <summary>
        /// Appends one timestamped line per message; any I/O failure is caught and echoed to the
        /// console, so logging never interrupts recognition.
        /// </summary>
        private void WriteLog(string message)
        {
            try
            {
                // 优先写入EXE所在目录，确保总是可以写入
                string logFile = Path.Combine(_appDirectory, "ocr_log.txt");
                string logMessage = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {message}\n";
                File.AppendAllText(logFile, logMessage, Encoding.UTF8);
            }
            catch (Exception ex)
            {
                // 如果写入失败，输出到控制台
                Console.WriteLine($"日志写入失败: {ex.Message}");
                Console.WriteLine($"日志内容: {message}");
            }
        }

        /// <summary>
        /// Performs existence checks and logging only: a missing directory returns before the
        /// executable check, and neither outcome blocks later RecognizeImage calls.
        /// </summary>
        private void InitializeOcrService()
        {
            try
            {
                WriteLog("开始初始化OCR服务");
                
                // 检查微信目录是否存在
                if (!Directory.Exists(_wechatDir))
                {
                    WriteLog($"错误：微信目录不存在 - {_wechatDir}");
                    return;
                }
                
                WriteLog("微信目录存在，当前wcocr.dll不需要显式初始化");
                
                // 检查OCR执行文件是否存在
                if (!File.Exists(_ocrExePath))
                {
                    WriteLog($"错误：OCR执行文件不存在 - {_ocrExePath}");
                }
                else
                {
                    WriteLog("OCR执行文件存在");
                }
            }
            catch (Exception ex)
            {
                WriteLog($"OCR初始化异常: {ex.Message}\n堆栈跟踪: {ex.StackTrace}");
            }
        }

        /// <summary>
        /// Returns the recognized text joined by single spaces, or an empty string on save failure,
        /// native call failure, timeout, parse failure or any exception.
        /// </summary>
        public string RecognizeImage(Bitmap bitmap)
        {
            try
            {
                WriteLog("=== OCR识别开始 ===");
                // Reset before the native call so the wait loop below only reacts to a result
                // delivered for this call.
                _resultReceived = false;
                _ocrResult = string.Empty;

                // 保存图片到临时文件
                WriteLog("开始保存临时图片");
                // Overwrites the PNG from any previous call at the same path.
                bitmap.Save(_tempImagePath, ImageFormat.Png);
                WriteLog("临时图片保存完成");

                // 验证文件存在
                if (!File.Exists(_tempImagePath))
                {
                    WriteLog("错误：临时文件保存失败，文件不存在");
                    return string.Empty;
                }

                WriteLog($"临时文件大小: {new FileInfo(_tempImagePath).Length}字节");

                // 调用OCR，使用设置的模式
                WriteLog($"开始调用OCR函数，模式: {_ocrMode}");
                // The first two paths are marshalled as UTF-16 strings and the image path as an
                // ANSI string; a false return skips the wait entirely.
                bool result = wechat_ocr(_ocrExePath, _wechatDir, _tempImagePath, _callback, _ocrMode);
                WriteLog($"OCR函数调用结果: {result}");

                if (result)
                {
                    // 等待OCR结果
                    WriteLog("等待OCR结果...");
                    int waitCount = 0;
                    // waitCount counts only sleep time in 100 ms steps, so the loop runs at most
                    // 100 times, about 10 seconds plus logging overhead, before giving up.
                    while (waitCount < 10000 && !_resultReceived)
                    {
                        Thread.Sleep(100);
                        waitCount += 100;
                        WriteLog($"等待中，已等待: {waitCount}毫秒");
                    }

                    if (_resultReceived)
                    {
                        WriteLog($"OCR识别成功，原始结果长度: {_ocrResult.Length}字符");
                        string text = ParseOcrResult(_ocrResult);
                        WriteLog($"OCR识别成功，拼接后文本长度: {text.Length}字符");
                        // Math.Min keeps Substring in range for short text: a 40-character result
                        // logs Substring(0, 40) rather than throwing.
                        WriteLog($"OCR拼接结果: {text.Substring(0, Math.Min(100, text.Length))}...");
                        return text;
                    }
                    else
                    {
                        WriteLog("OCR识别超时，未收到结果");
                        return string.Empty;
                    }
                }
                else
                {
                    WriteLog("OCR识别调用失败");
                    return string.Empty;
                }
            }
            catch (Exception ex)
            {
                WriteLog($"OCR识别异常: {ex.Message}\n堆栈跟踪: {ex.StackTrace}");
                return string.Empty;
            }
            finally
            {
                WriteLog("=== OCR识别结束 ===");
            }
        }

        /// <summary>
        /// Expects a JSON object with errcode 0 and an array under ocr_response, or else under
        /// result, whose object items carry text. The fragments are joined with spaces:
        /// [{"text":"A"},{"text":"B"}] builds "A B " and the trim returns "A B". When both keys
        /// exist, only ocr_response is read.
        /// </summary>
        private string ParseOcrResult(string jsonResult)
        {
            try
            {
                WriteLog("开始解析OCR结果JSON");
                // Invalid JSON, or a top-level array, throws here and is turned into an empty
                // string by the catch below.
                JObject result = JObject.Parse(jsonResult);
                
                // 检查是否成功
                if (result.ContainsKey("errcode"))
                {
                    JToken? errcodeToken = result["errcode"];
                    // A non-numeric errcode makes ToObject<int> throw, which also ends in the
                    // catch and an empty result.
                    if (errcodeToken != null && errcodeToken.ToObject<int>() == 0)
                    {
                        // OCR识别成功
                        if (result.ContainsKey("ocr_response"))
                        {
                            StringBuilder sb = new StringBuilder();
                            JToken? ocrResponse = result["ocr_response"];
                            if (ocrResponse != null)
                            {
                                // Enumerating a JToken walks its children; items that are not
                                // objects or lack text are silently skipped.
                                foreach (JToken item in ocrResponse)
                                {
                                    if (item is JObject obj && obj.ContainsKey("text"))
                                    {
                                        JToken? textToken = obj["text"];
                                        if (textToken != null)
                                        {
                                            string text = textToken.ToString();
                                            sb.Append(text);
                                            sb.Append(" ");
                                            WriteLog($"提取到文本: {text}");
                                        }
                                    }
                                }
                            }
                            
                            // Trim drops the separator appended after the last fragment; an array
                            // with no usable items yields an empty string.
                            string parsedText = sb.ToString().Trim();
                            WriteLog($"OCR结果解析完成，总文本长度: {parsedText.Length}字符");
                            return parsedText;
                        }
                        else if (result.ContainsKey("result"))
                        {
                            StringBuilder sb = new StringBuilder();
                            JToken? resultArray = result["result"];
                            if (resultArray != null)
                            {
                                foreach (JToken item in resultArray)
                                {
                                    if (item is JObject obj && obj.ContainsKey("text"))
                                    {
                                        JToken? textToken = obj["text"];
                                        if (textToken != null)
                                        {
                                            string text = textToken.ToString();
                                            sb.Append(text);
                                            sb.Append(" ");
                                            WriteLog($"提取到文本: {text}");
                                        }
                                    }
                                }
                            }
                            
                            string parsedText = sb.ToString().Trim();
                            WriteLog($"OCR结果解析完成，总文本长度: {parsedText.Length}字符");
                            return parsedText;
                        }
                        else
                        {
                            WriteLog("OCR结果中未找到ocr_response或result数组");
                            return string.Empty;
                        }
                    }
                    else
                    {
                        string errCode = errcodeToken != null ? errcodeToken.ToString() : "未知";
                        WriteLog($"OCR识别失败，错误码: {errCode}");
                        return string.Empty;
                    }
                }
                else
                {
                    // Without an errcode the response counts as a failure even if text arrays are
                    // present.
                    WriteLog("OCR识别失败，错误码: 未知");
                    return string.Empty;
                }
            }
            catch (Exception ex)
            {
                WriteLog($"OCR结果解析异常: {ex.Message}\n堆栈跟踪: {ex.StackTrace}");
                return string.Empty;
            }
        }

        /// <summary>
        /// The finalizer is empty; the temp image and log file stay on disk after the object is
        /// collected.
        /// </summary>
        ~OcrHelper()
        {
            // 不需要清理资源
        }
    }
}
