/*
 * These tests call the static NotifyMessageClient send methods against the NotifyServer of the
 * shared "server" collection, whose fixture has already pointed both hosts at it. Each success
 * test sends through the library, requires the (0, "ok") reply, and then inspects the JSON body
 * the server queued last to see how each message type was mapped for DingDing or WorkWeiXin.
 * Failure tests check only the returned codes: -1, which the server never sends, for the library's
 * own checks, or the server's errcode passed through.
 */
using Newtonsoft.Json.Linq;
using RALVAVEX.NotifyMessage.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace RALVAVEX.NotifyMessage.Tests
{
    [Collection("server")]
    public class NotifyMessageClientTests
    {
        /// <summary>
        /// A send succeeds only if this value is listed in the server's DingDingTokens setting;
        /// otherwise the server answers 300001. Key works the same way against WorkWeiXinKeys,
        /// which answers 93000.
        /// </summary>
        private const string Token = "dingding-token";
        private const string Key = "workweixin-key";
        private readonly ServerFixture _fixture;

        public NotifyMessageClientTests(ServerFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// Reading Messages.Last() gives this test's own body only because xunit runs the tests of
        /// one collection one at a time, and all three test classes share the "server" collection.
        /// </summary>
        private async Task<JObject> SendAsync(Task<SendResult> send)
        {
            var result = await send;
            Assert.Equal((0, "ok"), (result.ErrCode, result.ErrMsg));
            return _fixture.Server.Messages.Last().Body;
        }

        [Fact]
        public async Task EmptyMessageOrTokenIsRejected()
        {
            // The three cases are a blank text, an empty token and a null message object. Each
            // must return the same -1 and message.
            foreach (var result in new[]
            {
                await NotifyMessageClient.SendMessageAsync(NoticeTypeEnum.钉钉, Token, " "),
                await NotifyMessageClient.SendMessageAsync(NoticeTypeEnum.企业微信, "", "hello"),
                await NotifyMessageClient.SendMessageAsync(Token, null),
            })
            {
                Assert.Equal(-1, result.ErrCode);
                Assert.Equal("参数不正确", result.ErrMsg);
            }
        }

        [Fact]
        public async Task TextMentionsPhoneNumbersOrAll()
        {
            var phones = new List<string> { "13800000000", "13900000000" };

            var dingding = await SendAsync(NotifyMessageClient.SendMessageAsync(NoticeTypeEnum.钉钉, Token, "告警", phones));
            var weixin = await SendAsync(NotifyMessageClient.SendMessageAsync(NoticeTypeEnum.企业微信, Key, "告警", phones));
            // Here phones is null and the flag is true. The assertion below accepts "@all" in
            // either mention list.
            var weixinAll = await SendAsync(NotifyMessageClient.SendMessageAsync(NoticeTypeEnum.企业微信, Key, "告警", null, true));

            Assert.Equal("告警", (string)dingding["text"]["content"]);
            Assert.Equal(phones, dingding["at"]["atMobiles"].ToObject<List<string>>());
            Assert.Equal(phones, weixin["text"]["mentioned_mobile_list"].ToObject<List<string>>());
            // Assert.Empty throws on a missing token, so the WorkWeiXin text must carry a
            // mentioned_list that is present and empty, not absent.
            Assert.Empty(weixin["text"]["mentioned_list"]);
            Assert.Contains("@all", weixinAll["text"].SelectTokens("mentioned_list[*]").Concat(weixinAll["text"].SelectTokens("mentioned_mobile_list[*]")).Select(c => (string)c));
        }

        [Fact]
        public async Task MarkdownIsSent()
        {
            var dingding = await SendAsync(NotifyMessageClient.SendMessageAsync(Token, new MarkdownMessage(NoticeTypeEnum.钉钉) { Title = "标题", Text = "# 内容" }));
            // The WorkWeiXin markdown body has only a content field, so Title is checked only for
            // DingDing.
            var weixin = await SendAsync(NotifyMessageClient.SendMessageAsync(Key, new MarkdownMessage(NoticeTypeEnum.企业微信) { Title = "标题", Text = "# 内容" }));

            Assert.Equal(("标题", "# 内容"), ((string)dingding["markdown"]["title"], (string)dingding["markdown"]["text"]));
            Assert.Equal("# 内容", (string)weixin["markdown"]["content"]);
        }

        [Fact]
        public async Task LinkIsSentAsLinkOrNews()
        {
            LinkMessage Link(NoticeTypeEnum type) => new LinkMessage(type) { Title = "标题", Text = "说明", MessageUrl = "https://example.com/a", PicUrl = "https://example.com/a.png" };

            var dingding = await SendAsync(NotifyMessageClient.SendMessageAsync(Token, Link(NoticeTypeEnum.钉钉)));
            var weixin = await SendAsync(NotifyMessageClient.SendMessageAsync(Key, Link(NoticeTypeEnum.企业微信)));

            Assert.Equal("https://example.com/a", (string)dingding["link"]["messageUrl"]);
            // For WorkWeiXin the link becomes the first article of a news message: Text maps to
            // description, MessageUrl to url and PicUrl to picurl.
            var article = weixin["news"]["articles"][0];
            Assert.Equal(("标题", "说明", "https://example.com/a", "https://example.com/a.png"),
                ((string)article["title"], (string)article["description"], (string)article["url"], (string)article["picurl"]));
        }

        [Fact]
        public async Task PictureIsSentFromLocalFileOrUrl()
        {
            // Random bytes make the base64 and MD5 comparisons specific to this run. The file
            // lives in the fixture's temp folder, which the server also serves under /files/, so
            // the same bytes are sent once from disk and once by URL.
            var bytes = RandomNumberGenerator.GetBytes(256);
            var path = Path.Combine(_fixture.FilesFolder, "pic.png");
            File.WriteAllBytes(path, bytes);
            var url = _fixture.Server.Url + "/files/pic.png";

            var local = await SendAsync(NotifyMessageClient.SendMessageAsync(Key, new ImageMessage(NoticeTypeEnum.企业微信) { FilePath = path, IsLocalFile = true }));
            var web = await SendAsync(NotifyMessageClient.SendMessageAsync(Key, new ImageMessage(NoticeTypeEnum.企业微信) { FilePath = url }));
            var dingding = await SendAsync(NotifyMessageClient.SendMessageAsync(Token, new ImageMessage(NoticeTypeEnum.钉钉) { FilePath = url }));

            foreach (var image in new[] { local["image"], web["image"] })
            {
                Assert.Equal(Convert.ToBase64String(bytes), (string)image["base64"]);
                Assert.Equal(Convert.ToHexStringLower(MD5.HashData(bytes)), (string)image["md5"]);
            }
            // The DingDing body keeps the URL under a key literally named FilePath. The server
            // checks no fields for DingDing image messages, so this body is accepted as sent.
            Assert.Equal(url, (string)dingding["image"]["FilePath"]);

            // The server answers this name with 404, and the library must turn that into -1.
            var missing = await NotifyMessageClient.SendMessageAsync(Key, new ImageMessage(NoticeTypeEnum.企业微信) { FilePath = url + ".missing" });
            Assert.Equal(-1, missing.ErrCode);

            // 界面线程在等待时不执行投递回来的操作，在这样的线程上生成网络图片消息不应卡死
            var thread = new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(new BlockedContext());
                new ImageMessage(NoticeTypeEnum.企业微信) { FilePath = url }.ToJson();
            }) { IsBackground = true };
            thread.Start();
            Assert.True(thread.Join(TimeSpan.FromSeconds(10)));
        }

        /// <summary>
        /// Post drops every callback, so any continuation resumed through this context would never
        /// run. ToJson returning within the 10-second join shows it did not wait on such a
        /// continuation.
        /// </summary>
        private class BlockedContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state)
            {
            }
        }

        [Fact]
        public async Task UnknownTokenReturnsServiceError()
        {
            var dingding = await NotifyMessageClient.SendMessageAsync(NoticeTypeEnum.钉钉, "unknown", "告警");
            var weixin = await NotifyMessageClient.SendMessageAsync(NoticeTypeEnum.企业微信, "unknown", "告警");

            // These are the server's codes for an unknown DingDing token and an unknown WorkWeiXin
            // key, which shows the service errcode reaches the caller unchanged.
            Assert.Equal(300001, dingding.ErrCode);
            Assert.Equal(93000, weixin.ErrCode);
        }
    }
}
