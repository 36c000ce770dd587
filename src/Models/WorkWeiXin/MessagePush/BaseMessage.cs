/*
 * Common envelope for WeCom app message pushes: recipients as '|'-joined id strings, the agent id
 * and the duplicate-check options. Newtonsoft writes MessageType twice: as "_msgtype" in its
 * default numeric enum form, and as "msgtype" through _messageType, whose value is the enum member
 * name, such as "markdown". Both duplicate-check fields default to 0.
 */
using Newtonsoft.Json;

namespace RALVAVEX.NotifyMessage.Models.WorkWeiXin.MessagePush
{
    public class BaseMessage
    {
        /// <summary>
        /// 指定接收消息的成员，成员ID列表（多个接收者用‘|’分隔，最多支持1000个）。
        /// 特殊情况：指定为@all，则向关注该企业应用的全部成员发送
        /// </summary>
        [JsonProperty("touser")]
        public string ToUser { get; set; }
        [JsonProperty("toparty")]
        public string ToParty { get; set; }
        [JsonProperty("totag")]
        public string ToTag { get; set; }
        /// <summary>
        /// 消息类型
        /// </summary>
        [JsonProperty("_msgtype")]
        public MessageTypeEnum MessageType { get; set; }
        [JsonProperty("msgtype")]
        public string _messageType { get { return this.MessageType.ToString(); } }
        /// <summary>
        /// 企业应用的id，整型。可在应用的设置页面查看
        /// </summary>
        [JsonProperty("agentid")]
        public int AgentId { get; set; }
        /// <summary>
        /// 表示是否开启重复消息检查，0表示否，1表示是，默认0
        /// </summary>
        [JsonProperty("enable_duplicate_check")]
        public int EnableDuplicateCheck { get; set; } = 0;
        /// <summary>
        /// 表示是否重复消息检查的时间间隔，默认1800s，最大不超过4小时
        /// </summary>
        [JsonProperty("duplicate_check_interval")]
        public int DuplicateCheckInterval { get; set; } = 0;
    }
}
