/*
 * Sends robot webhook messages to DingTalk or WeCom. Each SendMessageAsync picks the endpoint from
 * the message's NoticeType, renders it with ToJson and posts it through SendAsync. The token is
 * the DingTalk access_token or the WeCom webhook key. Bad arguments, a null render and HTTP
 * failures all come back as a SendResult with ErrCode -1.
 */
using RALVAVEX.NotifyMessage.Models;
using System.Collections.Generic;
using System.Net.Http.Headers;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System;
using Newtonsoft.Json.Linq;

namespace RALVAVEX.NotifyMessage
{
    public class NotifyMessageClient
    {
        /// <summary>
        /// 钉钉、企业微信服务地址，可指向其他服务器
        /// </summary>
        public static string DingDingHost = "https://oapi.dingtalk.com";
        /// <summary>
        /// Static and writable like DingDingHost, so changing it redirects every later call,
        /// including WorkWeiXinMessageClient's token and send URLs.
        /// </summary>
        public static string WorkWeiXinHost = "https://qyapi.weixin.qq.com";

        /// <summary>
        /// Text shortcut: explicit mobiles take precedence over isAtAll, so passing both mentions
        /// only the listed mobiles. A blank message or an empty token returns ErrCode -1 without
        /// any request.
        /// </summary>
        public static async Task<SendResult> SendMessageAsync(NoticeTypeEnum noticeType, string token, string message, List<string> AtMobiles = null, bool isAtAll = false)
        {
            if (string.IsNullOrWhiteSpace(message) || string.IsNullOrEmpty(token))
            {
                return new SendResult { ErrMsg = "参数不正确", ErrCode = -1 };
            }
            TextMessage text = new TextMessage(noticeType)
            {
                Content = message,
                AtSetting = new AtSetting(),
            };
            if (AtMobiles != null)
            {
                text.AtSetting.AtMobiles = AtMobiles;
                text.AtSetting.IsAtAll = false;
            }
            else if (isAtAll)
            {
                text.AtSetting.IsAtAll = true;
            }
            // DingTalk robots take the token as access_token, and WeCom group robots take it as
            // the webhook key.
            string url = text.IsDingDingNotice() ? $"{DingDingHost}/robot/send?access_token={token}" : $"{WorkWeiXinHost}/cgi-bin/webhook/send?key={token}";
            string json = text.ToJson();
            return await SendAsync(url, json);
        }

        public static async Task<SendResult> SendMessageAsync(string token, BaseMessage message)
        {
            if (message == null || string.IsNullOrEmpty(token))
            {
                return new SendResult { ErrMsg = "参数不正确", ErrCode = -1 };
            }
            string url = message.IsDingDingNotice() ? $"{DingDingHost}/robot/send?access_token={token}" : $"{WorkWeiXinHost}/cgi-bin/webhook/send?key={token}";
            string json = message.ToJson();
            if (json == null)
            {
                return new SendResult { ErrMsg = "消息内容生成失败", ErrCode = -1 };
            }
            return await SendAsync(url, json);
        }

        /// <summary>
        /// Posts the JSON with a utf-8 application/json content type. A non-success status leaves
        /// the body unread, giving ErrCode -1 with an empty ErrMsg. A success body is deserialized
        /// as the platform's errcode/errmsg reply, so a platform-level rejection still arrives with
        /// its own code.
        /// </summary>
        private static async Task<SendResult> SendAsync(string webHookUrl, string data)
        {
            try
            {
                using (var httpClient = new HttpClient())
                {
                    var httpContent = new StringContent(data);
                    httpContent.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                    httpContent.Headers.ContentType.CharSet = "utf-8";
                    var response = await httpClient.PostAsync(webHookUrl, httpContent);

                    var result = string.Empty; //钉钉返回的结果 
                    if (response.IsSuccessStatusCode)
                    {
                        result = response.Content.ReadAsStringAsync().Result;//通过返回的HttpResponseMessage对象获取响应内容
                    }
                    if (!string.IsNullOrEmpty(result))
                    {
                        return JsonConvert.DeserializeObject<SendResult>(result);
                    }
                    return new SendResult { ErrMsg = string.Empty, ErrCode = -1 };
                }
            }
            catch (Exception ex)
            {
                return new SendResult { ErrMsg = ex.Message, ErrCode = -1 };
            }
        }
    }
}
