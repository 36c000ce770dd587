using Newtonsoft.Json;

namespace RALVAVEX.NotifyMessage.Models.WorkWeiXin.MessagePush
{
    /// <summary>
    /// 消息推送接口调用返回类
    /// </summary>
    public class MessagePushResult : SendResult
    {
        /// <summary>
        /// 不合法的userid，不区分大小写，统一转为小写
        /// </summary>
        [JsonProperty("invaliduser")]
        public string InvalidUser { get; set; }
        /// <summary>
        /// 不合法的partyid
        /// </summary>
        [JsonProperty("invalidparty")]
        public string InvalidParty { get; set; }
        /// <summary>
        /// 不合法的标签id
        /// </summary>
        [JsonProperty("invalidtag")]
        public string InvalidTag { get; set; }
    }
}
