using RALVAVEX.NotifyMessage.Models;
using System.Threading.Tasks;
using Xunit;

namespace RALVAVEX.NotifyMessage.Tests
{
    public class NotifyMessageClientTests
    {
        [Fact]
        public async Task EmptyMessageOrTokenIsRejected()
        {
            foreach (var result in new[]
            {
                await NotifyMessageClient.SendMessageAsync(NoticeTypeEnum.钉钉, "token", " "),
                await NotifyMessageClient.SendMessageAsync(NoticeTypeEnum.企业微信, "", "hello"),
                await NotifyMessageClient.SendMessageAsync("token", null),
            })
            {
                Assert.Equal(-1, result.ErrCode);
                Assert.Equal("参数不正确", result.ErrMsg);
            }
        }
    }
}
