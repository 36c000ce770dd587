/*
 * Reply of the gettoken call; inheriting SendResult lets WebHelper fill errcode and errmsg on
 * failure.
 */
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;

namespace RALVAVEX.NotifyMessage.Models.WorkWeiXin
{
    public class WorkWeiXinAccessToken : SendResult
    {
        [JsonProperty("access_token")]
        public string AccessToken { get; set; }
        [JsonProperty("expires_in")]
        public int ExpiresIn { get; set; }
    }
}
