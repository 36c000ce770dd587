/*
 * The errcode/errmsg reply shape of the remote APIs; it is also built locally, with negative
 * codes, to report failures.
 */
using Newtonsoft.Json;
using RALVAVEX.NotifyMessage.Models;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using RALVAVEX.Cache;

namespace RALVAVEX.NotifyMessage
{
    public class SendResult
    {
        [JsonProperty("errmsg")]
        public string ErrMsg { get; set; }
        [JsonProperty("errcode")]
        public int ErrCode { get; set; }
    }
}
