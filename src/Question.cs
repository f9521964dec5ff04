using Newtonsoft.Json;
using System.Collections.Generic;

namespace ScreenCaptureAnswer
{
    /// <summary>
    /// 题型枚举
    /// 对应题库JSON中的type字段
    /// </summary>
    public enum QuestionType
    {
        /// <summary>
        /// Type is not deserialized. It stays at the zero value Single until it is set from
        /// TypeStr, so an unconverted question reads as single choice. Reordering these members
        /// changes that default.
        /// </summary>
        Single,          // 单选题："单选题"
        Multiple,        // 多选题："多选题"
        TrueFalse,       // 判断题："判断题"
        Short            // 简答题："简答题"
    }

    /// <summary>
    /// 题目实体类
    /// 对应题库JSON中的每一道题目
    /// </summary>
    public class Question
    {
        // 题目ID，对应JSON中的id字段
        [JsonProperty("id", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public long Id { get; set; }

        // 题型JSON字符串，对应JSON中的type字段
        [JsonProperty("type", Required = Required.Default)]
        public string TypeStr { get; set; }

        // 题型（根据TypeStr自动转换），用于程序内部处理
        [JsonIgnore]
        public QuestionType Type { get; set; }

        // 题干，对应JSON中的question字段
        [JsonProperty("question", Required = Required.Default)]
        public string QuestionText { get; set; }

        // 选项列表，对应JSON中的options字段（判断题可能没有此字段）
        [JsonProperty("options", Required = Required.Default)]
        public List<string> Options { get; set; }

        // 答案，对应JSON中的answer字段
        [JsonProperty("answer", Required = Required.Default)]
        public string Answer { get; set; }

        // 解析，对应JSON中的answer_analysis字段（字符串类型，默认空）
        [JsonProperty("answer_analysis", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore, DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string AnswerAnalysis { get; set; } = string.Empty;
    }
}
