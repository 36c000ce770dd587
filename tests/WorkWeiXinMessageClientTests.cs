using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using RALVAVEX.Cache;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace RALVAVEX.NotifyMessage.Tests
{
    public class WorkWeiXinMessageClientTests
    {
        private static WorkWeiXinMessageClient CreateClient(string secret = "secret")
        {
            var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
            {
                ["WorkWX_CorpID"] = "corp",
                ["WorkWX_CorpSecret"] = secret,
                ["WorkWX_AppAgentId"] = "1000002",
            }).Build();
            return new WorkWeiXinMessageClient(configuration, NullLogger<WorkWeiXinMessageClient>.Instance, new MemoryCacheManager());
        }

        [Fact]
        public async Task RecipientsAreChecked()
        {
            var client = CreateClient();
            var many = Enumerable.Range(0, 1001).Select(i => i.ToString()).ToList();

            var none = await client.SendTextMessageAsync("hi", null);
            var users = await client.SendTextMessageAsync("hi", many);
            var parties = await client.SendTextMessageAsync("hi", null, many.Take(101).ToList());

            Assert.Equal((-1, "touser、toparty、totag不能同时为空"), (none.ErrCode, none.ErrMsg));
            Assert.Equal((-1, "users，最多支持1000个"), (users.ErrCode, users.ErrMsg));
            Assert.Equal((-1, "parties、tags最多支持100个"), (parties.ErrCode, parties.ErrMsg));
        }
    }
}
