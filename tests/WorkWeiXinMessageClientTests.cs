/*
 * Tests WorkWeiXinMessageClient against the shared NotifyServer. They cover the recipient limits
 * the client enforces itself, how text and markdown fill touser, toparty, totag and agentid, and
 * how the access token is fetched and reused. Each client gets corp id, secret and agent id from
 * in-memory configuration and a fresh MemoryCacheManager, so no token passes between clients
 * through the cache. The server splits the '|'-joined recipient strings into arrays before
 * recording a body, which is why recipients are compared as arrays.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json.Linq;
using RALVAVEX.Cache;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace RALVAVEX.NotifyMessage.Tests
{
    [Collection("server")]
    public class WorkWeiXinMessageClientTests
    {
        private readonly ServerFixture _fixture;

        public WorkWeiXinMessageClientTests(ServerFixture fixture)
        {
            _fixture = fixture;
        }

        private static WorkWeiXinMessageClient CreateClient(string secret = "corp-secret")
        {
            var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
            {
                ["WorkWX_CorpID"] = "ww-corp-id",
                ["WorkWX_CorpSecret"] = secret,
                ["WorkWX_AppAgentId"] = "1000002",
            }).Build();
            return new WorkWeiXinMessageClient(configuration, NullLogger<WorkWeiXinMessageClient>.Instance, new MemoryCacheManager());
        }

        private JObject LastMessage => _fixture.Server.Messages.Last().Body;

        [Fact]
        public async Task RecipientsAreChecked()
        {
            var client = CreateClient();
            // Ids 0 to 1000 make 1001 users, one over the user limit; the first 101 of them exceed
            // the party and tag limit of 100.
            var many = Enumerable.Range(0, 1001).Select(i => i.ToString()).ToList();

            var none = await client.SendTextMessageAsync("hi", null);
            var users = await client.SendTextMessageAsync("hi", many);
            var parties = await client.SendTextMessageAsync("hi", null, many.Take(101).ToList());

            // Every -1 here comes from the client, since the server never returns -1. The client
            // reports the empty-recipients case before either limit.
            Assert.Equal((-1, "touser、toparty、totag不能同时为空"), (none.ErrCode, none.ErrMsg));
            Assert.Equal((-1, "users，最多支持1000个"), (users.ErrCode, users.ErrMsg));
            Assert.Equal((-1, "parties、tags最多支持100个"), (parties.ErrCode, parties.ErrMsg));
        }

        [Fact]
        public async Task TextIsSentToUsers()
        {
            var result = await CreateClient().SendTextMessageToUsersAsync("告警", "a", "b");

            Assert.Equal(0, result.ErrCode);
            Assert.Equal("告警", (string)LastMessage["text"]["content"]);
            Assert.Equal(new[] { "a", "b" }, LastMessage["touser"].ToObject<string[]>());
            // agentid must equal the configured WorkWX_AppAgentId; the server rejects any other
            // value with 40056.
            Assert.Equal(1000002, (int)LastMessage["agentid"]);
        }

        [Fact]
        public async Task MarkdownIsSentToPartiesTagsOrUsers()
        {
            var client = CreateClient();

            var result = await client.SendMarkdownMessageAsync("# 内容", null, new List<string> { "2" }, new List<string> { "3" });
            Assert.Equal(0, result.ErrCode);
            Assert.Equal("# 内容", (string)LastMessage["markdown"]["content"]);
            Assert.Equal(new[] { "2" }, LastMessage["toparty"].ToObject<string[]>());
            Assert.Equal(new[] { "3" }, LastMessage["totag"].ToObject<string[]>());

            Assert.Equal(0, (await client.SendMarkdownMessageToUsersAsync("# 内容", "a")).ErrCode);
            Assert.Equal(new[] { "a" }, LastMessage["touser"].ToObject<string[]>());
        }

        [Fact]
        public async Task AccessTokenIsCachedUntilItExpires()
        {
            var client = CreateClient();
            // TokensIssued counts for every test on this server, so it is compared relative to its
            // value before these sends. Two sends must cost exactly one token.
            var issued = _fixture.Server.TokensIssued;
            await client.SendTextMessageToUsersAsync("1", "a");
            await client.SendTextMessageToUsersAsync("2", "a");
            Assert.Equal(issued + 1, _fixture.Server.TokensIssued);

            // This second server issues one-second tokens. The host is switched to it so a fresh
            // client gets its token there, and the finally block restores the host so later tests
            // reach the shared server again.
            var shortLived = await ServerFixture.StartAsync("--TokenExpiresIn=1");
            NotifyMessageClient.WorkWeiXinHost = shortLived.Url;
            try
            {
                client = CreateClient();
                Assert.Equal(0, (await client.SendTextMessageToUsersAsync("1", "a")).ErrCode);
                // Waiting 1.5 s outlasts the 1 s token. The second send must still succeed, and
                // exactly two tokens must be issued, so the expired token is not reused.
                await Task.Delay(1500);
                Assert.Equal(0, (await client.SendTextMessageToUsersAsync("2", "a")).ErrCode);
                Assert.Equal(2, shortLived.TokensIssued);
            }
            finally
            {
                NotifyMessageClient.WorkWeiXinHost = _fixture.Server.Url;
                await shortLived.App.StopAsync();
            }
        }

        [Fact]
        public async Task WrongSecretGetsNoToken()
        {
            var issued = _fixture.Server.TokensIssued;

            // With a wrong secret, gettoken answers 40001 and issues nothing. The message request
            // is still made, and the server's 40014 for an unknown access_token is the code the
            // caller sees.
            var result = await CreateClient("wrong").SendTextMessageToUsersAsync("告警", "a");

            Assert.Equal(40014, result.ErrCode);
            Assert.Equal(issued, _fixture.Server.TokensIssued);
        }
    }
}
