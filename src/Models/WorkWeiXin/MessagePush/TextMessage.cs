/*
 * Models a plain-text push message: TextMessage sets its type to text when constructed and nests
 * the content in TextData, which Json.NET writes under text.content.
 */
using Newtonsoft.Json;

namespace RALVAVEX.NotifyMessage.Models.WorkWeiXin.MessagePush
{
    /// <summary>
    /// 文本消息
    /// </summary>
    public class TextMessage : BaseMessage
    {
        public TextMessage()
        {
            MessageType = MessageTypeEnum.text;
        }

        /// <summary>
        /// 内容
        /// </summary>
        [JsonProperty("text")]
        public TextData Text { get; set; }
    }

    /// <summary>
    /// Json.NET writes this as an object with one content key.
    /// </summary>
    public class TextData
    {
        public TextData() { }

        /// <summary>
        /// 内容
        /// </summary>
        [JsonProperty("content")]
        public string Content { get; set; }
    }
}
