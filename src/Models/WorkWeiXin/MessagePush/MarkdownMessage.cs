/*
 * Markdown push: the constructor fixes MessageType so msgtype serializes as "markdown", and the
 * content sits under {"markdown": {"content": ...}}.
 */
using Newtonsoft.Json;

namespace RALVAVEX.NotifyMessage.Models.WorkWeiXin.MessagePush
{
    public class MarkdownMessage : BaseMessage
    {
        public MarkdownMessage()
        {
            this.MessageType = MessageTypeEnum.markdown;
        }

        /// <summary>
        /// 消息内容，支持markdown语法，最长不超过4096个字节，必须是utf8编码
        /// </summary>
        [JsonProperty("markdown")]
        public MarkdownData Markdown { get; set; }
    }
    public class MarkdownData
    {
        /// <summary>
        /// 消息内容，支持markdown语法，不超过4096个字节，必须是utf8编码
        /// </summary>
        [JsonProperty("content")]
        public string Content { get; set; }
    }
}
