/*
 * Builds robot webhook payloads for DingTalk or WeCom group bots from one set of message classes,
 * choosing the platform by NoticeType. BaseMessage.ToJson writes a JSON template with msgtype, a
 * "@" slot for the body and, only for DingTalk, a top-level "at" block. Each subclass then fills
 * the slot with its own serialized body in the DingTalk or WeCom shape. Mentions travel through
 * the shared AtSetting: DingTalk serializes it whole, while WeCom reads its lists through
 * GetWeixinAtList and GetWeixinUidAtList. ImageMessage alone reads file or URL content, and it
 * returns null when it cannot get it.
 */
using Newtonsoft.Json;
using RALVAVEX.NotifyMessage.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace RALVAVEX.NotifyMessage.Models
{
    /// <summary>
    /// Shared base for webhook messages; each of the four concrete types sets NoticeType in its
    /// constructor, and every later decision about key names, body shape and mentions branches on
    /// it.
    /// </summary>
    public abstract class BaseMessage : IMessage
    {
        /// <summary>
        /// A public field, so on the DingTalk path Newtonsoft serializes it together with the
        /// subclass body when the subclass calls SerializeObject(this).
        /// </summary>
        public NoticeTypeEnum NoticeType;

        /// <summary>
        /// The value serves twice, as the msgtype value and as the name of the member that holds
        /// the body; "text" gives {"msgtype": "text","text": ...}.
        /// </summary>
        public abstract string GetMsgType();

        /// <summary>
        /// Ignored during serialization so the body object never repeats it; DingTalk receives it
        /// instead as a separate top-level "at" member built by GetDingDingAtMsg.
        /// </summary>
        [JsonIgnore]
        public AtSetting AtSetting { get; set; }

        public bool IsDingDingNotice()
        {
            return NoticeType == NoticeTypeEnum.钉钉;
        }

        /// <summary>
        /// Returns a template, not finished JSON: "@" marks where the subclass inserts its body
        /// with string.Replace. A DingTalk text message with mentions gives {"msgtype":
        /// "text","text": @ ,"at":{...} }, and for WeCom the at part is empty.
        /// </summary>
        public virtual string ToJson()
        {
            string type = GetMsgType();
            return $"{{\"msgtype\": \"{type}\",\"{type}\": @  {GetDingDingAtMsg()} }}";
        }



        /// <summary>
        /// Returns the leading comma plus the serialized AtSetting for DingTalk. It returns an
        /// empty string when there is no setting, when nobody is mentioned (mobiles null and at-all
        /// off), or when the target is WeCom.
        /// </summary>
        private string GetDingDingAtMsg()
        {
            if (this.AtSetting == null
                || (this.AtSetting.AtMobiles == null && !this.AtSetting.IsAtAll))
            {
                return "";
            }
            //当消息类型为钉钉时才加 at 字段
            if (IsDingDingNotice())
            {
                return " ," + "\"at\":" + JsonConvert.SerializeObject(this.AtSetting);
            }
            return "";
        }

        /// <summary>
        /// 获取微信@手机号列表
        /// </summary>
        /// <returns></returns>
        public List<string> GetWeixinAtList()
        {
            // With no setting, or with null mobiles and at-all off, a fresh empty list comes back;
            // otherwise the setting's own AtMobiles list is returned, not a copy.
            List<string> AtMobileList = new List<string>();

            if (this.AtSetting == null
                || (this.AtSetting.AtMobiles == null && !this.AtSetting.IsAtAll))
            {
                return AtMobileList;
            }
            //如果设置@ALL，并且没有设置@列表包含ALL，自动加上
            if (this.AtSetting.IsAtAll && !this.AtSetting.AtUidList.Contains("@all"))
            {
                this.AtSetting.AtMobiles.Add("@all");
            }

            // Because the setting's list itself is returned, and may have had "@all" appended,
            // that change stays on AtSetting and is seen by later calls.
            return this.AtSetting.AtMobiles;
        }

        /// <summary>
        /// 获取微信@用户ID列表，企业微信专用
        /// </summary>
        /// <returns></returns>
        public List<string> GetWeixinUidAtList()
        {
            // Same rules as GetWeixinAtList, but over AtUidList, which WeCom receives as
            // mentioned_list (user ids rather than mobiles).
            List<string> AtUidList = new List<string>();

            if (this.AtSetting == null
                || (this.AtSetting.AtUidList == null && !this.AtSetting.IsAtAll))
            {
                return AtUidList;
            }
            //如果设置@ALL，并且没有设置@列表包含ALL，自动加上
            if (this.AtSetting.IsAtAll && !this.AtSetting.AtMobiles.Contains("@all"))
            {
                this.AtSetting.AtUidList.Add("@all");
            }

            return this.AtSetting.AtUidList;
        }
    }

    /// <summary>
    /// Image message: DingTalk gets the serialized object itself, while WeCom needs the image bytes
    /// as base64 plus their MD5. The bytes are read from disk or downloaded according to
    /// IsLocalFile.
    /// </summary>
    public class ImageMessage : BaseMessage
    {
        public ImageMessage(NoticeTypeEnum noticeType)
        {
            this.NoticeType = noticeType;
        }

        public override string GetMsgType()
        {
            return "image";
        }

        #region 图片 在钉钉上记录的是 图片的 链接地址
        /// <summary>
        /// A local path or a URL; which one it is comes only from IsLocalFile, never from
        /// inspecting the string.
        /// </summary>
        public string FilePath { get; set; }

        /// <summary>
        /// 是本地文件?是的话 FilePath 应为 不包含 http:// , https:// 的路径 
        /// </summary>
        public bool IsLocalFile { get; set; }

        /// <summary>
        /// On the WeCom path the content is read twice, once for base64 and once for MD5, so a web
        /// image is downloaded twice. A null from either read stops the build with null, which
        /// NotifyMessageClient turns into a "消息内容生成失败" result.
        /// </summary>
        public override string ToJson()
        {
            string msg = base.ToJson();
            if (IsDingDingNotice())
            {
                string json = JsonConvert.SerializeObject(this);
                return msg.Replace("@", json);
            }
            else
            {
                //图片使用 base64 格式,此格式 钉钉 不支持
                var bs64 = ImageToBase64(FilePath);
                var MD5Value = GetMD5HashFromFile(FilePath);
                if (bs64 == null || MD5Value == null)
                {
                    //图片读取或下载失败，不生成消息
                    return null;
                }
                // WeCom image body shape is {"base64": ..., "md5": ...}, which replaces the "@"
                // slot under the "image" key.
                var info = new { base64 = bs64, md5 = MD5Value };
                return msg.Replace("@", JsonConvert.SerializeObject(info));
            }
        }

        private string ImageToBase64(string filePath)
        {
            if (IsLocalFile)
            {
                return LocalImageToBase64(filePath);
            }
            else
            {
                return WebImageToBase64(filePath);
            }
        }

        private string GetMD5HashFromFile(string fileName)
        {
            if (IsLocalFile)
            {
                return GetMD5HashFromLocalFile(fileName);
            }
            else
            {
                return GetMD5HashFromWebFile(fileName);
            }
        }

        #region 图片功能

        /// <summary>
        /// Returns the body bytes, or null for any non-success status. ConfigureAwait(false) keeps
        /// the continuations off the caller's context; the callers block with
        /// GetAwaiter().GetResult() and would deadlock under a single-threaded synchronization
        /// context without it.
        /// </summary>
        private async Task<byte[]> GetUrlContent(string url)
        {
            using (var client = new System.Net.Http.HttpClient())
            using (var result = await client.GetAsync(url).ConfigureAwait(false))
            {
                return result.IsSuccessStatusCode ? await result.Content.ReadAsByteArrayAsync().ConfigureAwait(false) : null;
            }
        }

        #region MD5加密本地图片
        /// <summary>
        /// 获取文件一个文件的md5值
        /// </summary>
        /// <param name="fileUrl">文件地址</param>
        /// <returns>md5值</returns>
        private string GetMD5HashFromWebFile(string fileUrl)
        {
            try
            {
                // Blocks on the download; a null (non-success status) is turned into an exception
                // so the catch logs it and the method returns null.
                byte[] file = GetUrlContent(fileUrl).GetAwaiter().GetResult();
                if (file == null)
                {
                    throw new Exception("下载文件失败" + fileUrl);
                }
                System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create();
                byte[] retVal = md5.ComputeHash(file);

                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < retVal.Length; i++)
                {
                    // Two lowercase hex digits per byte, so the 16-byte MD5 digest becomes a
                    // 32-character string.
                    sb.Append(retVal[i].ToString("x2"));
                }

                return sb.ToString();
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "【ImageMessage-GetMD5HashFromWebFile】异常：{fileUrl}", fileUrl);
                return null;
            }
        }
        /// <summary>
        /// 获取文件一个文件的md5值
        /// </summary>
        /// <param name="fileName">文件绝对路径</param>
        /// <returns>md5值</returns>
        private string GetMD5HashFromLocalFile(string fileName)
        {
            // Hashes the file stream directly; any I/O failure, such as a missing file, is logged
            // and reported as null.
            try
            {
                using (System.IO.FileStream file = new System.IO.FileStream(fileName, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                {
                    System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create();
                    byte[] retVal = md5.ComputeHash(file);
                    file.Close();
                    StringBuilder sb = new StringBuilder();
                    for (int i = 0; i < retVal.Length; i++)
                    {
                        sb.Append(retVal[i].ToString("x2"));
                    }
                    return sb.ToString();
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "【ImageMessage-GetMD5HashFromLocalFile】异常：" + ex.Message);
                return null;
            }
        }
        #endregion
        #region BASE64 编码

        /// <summary>
        /// Reads the whole file into a buffer sized from the stream length and encodes it; failures
        /// give null so ToJson can abort the message.
        /// </summary>
        private string LocalImageToBase64(string filePath)
        {
            try
            {
                using (var reader = System.IO.File.OpenRead(filePath))
                {
                    var bytes = new byte[reader.Length];
                    reader.Read(bytes, 0, (int)reader.Length);
                    return Convert.ToBase64String(bytes);//byte[] To Base64
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "【ImageMessage-LocalImageToBase64】异常：" + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Same download as GetMD5HashFromWebFile, with a non-success status turned into a logged
        /// null.
        /// </summary>
        private string WebImageToBase64(string fileUrl)
        {
            try
            {
                byte[] file = GetUrlContent(fileUrl).GetAwaiter().GetResult();
                if (file == null)
                {
                    throw new Exception("下载文件失败" + fileUrl);
                }
                return Convert.ToBase64String(file);
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "【ImageMessage-WebImageToBase64】异常：" + ex.Message);
                return null;
            }
        }
        #endregion
        #endregion

        #endregion

    }
    /// <summary>
    /// Link card: DingTalk gets a "link" body named by the JsonProperty attributes, and WeCom gets
    /// a "news" body holding one article.
    /// </summary>
    public class LinkMessage : BaseMessage
    {
        public LinkMessage(NoticeTypeEnum noticeType)
        {
            this.NoticeType = noticeType;
        }
        [JsonProperty("text")]
        public string Text { get; set; }

        [JsonProperty("title")]
        public string Title { get; set; }
        [JsonProperty("picUrl")]
        public string PicUrl { get; set; }
        [JsonProperty("messageUrl")]
        public string MessageUrl { get; set; }

        public override string GetMsgType()
        {

            // The key differs by platform, so it depends on NoticeType here; WeCom yields
            // {"msgtype": "news","news": {"articles":[...]}}.
            return IsDingDingNotice() ? "link" : "news";
        }

        public override string ToJson()
        {
            string msg = base.ToJson();
            if (IsDingDingNotice())
            {
                string json = JsonConvert.SerializeObject(this);
                return msg.Replace("@", json);
            }
            else
            {
                // Maps the fields to WeCom article names (Text becomes description, MessageUrl
                // becomes url) and adds both mention lists to the article.
                var article = new
                {
                    title = Title,
                    description = Text,
                    picurl = PicUrl,
                    url = MessageUrl,
                    mentioned_list = this.GetWeixinUidAtList(),
                    mentioned_mobile_list = this.GetWeixinAtList()
                };
                var info = new
                {
                    articles = new List<object>() { article }
                };
                return msg.Replace("@", JsonConvert.SerializeObject(info));
            }
        }
    }
    /// <summary>
    /// On WeCom only Text is sent, as content, with the mention lists; Title reaches only the
    /// DingTalk body.
    /// </summary>
    public class MarkdownMessage : BaseMessage
    {
        public MarkdownMessage(NoticeTypeEnum noticeType)
        {
            this.NoticeType = noticeType;
        }
        public override string GetMsgType()
        {
            return "markdown";
        }
        [JsonProperty("title")]
        public string Title { get; set; }
        [JsonProperty("text")]
        public string Text { get; set; }

        public override string ToJson()
        {
            string msg = base.ToJson();
            if (IsDingDingNotice())
            {
                string json = JsonConvert.SerializeObject(this);
                return msg.Replace("@", json);
            }
            else
            {
                var content = new
                {
                    content = Text,
                    mentioned_list = this.GetWeixinUidAtList(),//@userid
                    mentioned_mobile_list = this.GetWeixinAtList()//手机号列表，提醒手机号对应的群成员(@某个成员)，@all表示提醒所有人
                };
                return msg.Replace("@", JsonConvert.SerializeObject(content));
            }
        }
    }
    /// <summary>
    /// Plain text: the DingTalk body carries Content under "content", and WeCom adds mentioned_list
    /// and mentioned_mobile_list beside it.
    /// </summary>
    public class TextMessage : BaseMessage
    {
        public TextMessage(NoticeTypeEnum noticeType)
        {
            this.NoticeType = noticeType;
        }
        public override string GetMsgType()
        {
            return "text";
        }
        [JsonProperty("content")]
        public string Content { get; set; }

        public override string ToJson()
        {
            string msg = base.ToJson();
            if (IsDingDingNotice())
            {
                string json = JsonConvert.SerializeObject(this);
                return msg.Replace("@", json);
            }
            else
            {
                var content = new
                {
                    content = Content,
                    mentioned_list = this.GetWeixinUidAtList(),//@userid
                    mentioned_mobile_list = this.GetWeixinAtList()//手机号列表，提醒手机号对应的群成员(@某个成员)，@all表示提醒所有人
                };
                return msg.Replace("@", JsonConvert.SerializeObject(content));
            }
        }
    }
    /// <summary>
    /// Mention settings: DingTalk receives them serialized as atUidList, atMobiles and isAtAll,
    /// while WeCom reads the lists through BaseMessage. Both lists start empty, not null, unless a
    /// caller assigns null.
    /// </summary>
    public class AtSetting
    {
        public AtSetting()
        {
            this.AtMobiles = new List<string>();
        }

        [JsonProperty("atUidList")]
        public List<string> AtUidList { get; set; } = new List<string>();
        [JsonProperty("atMobiles")]
        public List<string> AtMobiles { get; set; }

        [JsonProperty("isAtAll")]
        public bool IsAtAll { get; set; }
    }
}
