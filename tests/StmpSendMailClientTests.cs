using Microsoft.Extensions.Configuration;
using RALVAVEX.NotifyMessage.Models.SendMessage;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xunit;

namespace RALVAVEX.NotifyMessage.Tests
{
    public class StmpSendMailClientTests
    {
        private static StmpSendMailClient CreateClient(string password = "password")
        {
            var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
            {
                ["MailSender"] = "sender@example.com",
                ["MailSenderPassword"] = password,
                ["MailSmtpServer"] = "127.0.0.1",
                ["MailPort"] = "25",
            }).Build();
            return new StmpSendMailClient(configuration);
        }

        [Fact]
        public async Task EmptySubjectOrNoReceiverIsRejected()
        {
            var client = CreateClient();

            var noSubject = await client.SendMailAsync(new StmpEmailMessage { Text = "<b>hi</b>", MailReceiverList = new List<string> { "a@example.com" } });
            var noReceiver = await client.SendMailAsync(new StmpEmailMessage { Subject = "hi", Text = "<b>hi</b>" });

            Assert.Equal(-3, noSubject.ErrCode);
            Assert.Equal(-2, noReceiver.ErrCode);
        }
    }
}
