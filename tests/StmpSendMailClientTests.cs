using Microsoft.Extensions.Configuration;
using RALVAVEX.NotifyMessage.Models.SendMessage;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace RALVAVEX.NotifyMessage.Tests
{
    [Collection("server")]
    public class StmpSendMailClientTests
    {
        private readonly ServerFixture _fixture;

        public StmpSendMailClientTests(ServerFixture fixture)
        {
            _fixture = fixture;
        }

        private StmpSendMailClient CreateClient(string password = "mail-password")
        {
            // MailPort is read back from the server's own configuration, where the fixture put the
            // port as --SmtpPort.
            var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
            {
                ["MailSender"] = "sender@example.com",
                ["MailSenderPassword"] = password,
                ["MailSmtpServer"] = "127.0.0.1",
                ["MailPort"] = _fixture.Server.App.Configuration["SmtpPort"],
            }).Build();
            return new StmpSendMailClient(configuration);
        }

        /// <summary>
        /// One receiver entry holds two addresses joined by ';'. HtmlMailIsSentToReceiversAndCc
        /// expects them to arrive as two separate To mailboxes.
        /// </summary>
        private static StmpEmailMessage Mail => new StmpEmailMessage
        {
            Subject = "日报",
            Text = "<b>内容</b>",
            MailReceiverList = new List<string> { "a@example.com;b@example.com" },
            MailCCList = new List<string> { "c@example.com" },
        };

        [Fact]
        public async Task HtmlMailIsSentToReceiversAndCc()
        {
            var result = await CreateClient().SendMailAsync(Mail);

            Assert.Equal(0, result.ErrCode);
            var mail = _fixture.Server.Mails.Last();
            Assert.Equal(new[] { "a@example.com", "b@example.com" }, mail.To.Mailboxes.Select(c => c.Address));
            Assert.Equal("c@example.com", mail.Cc.Mailboxes.Single().Address);
            // Text must arrive as the HTML body, not as a plain-text part.
            Assert.Equal(("日报", "<b>内容</b>"), (mail.Subject, mail.HtmlBody));
        }

        [Fact]
        public async Task WrongPasswordIsRefused()
        {
            // Counting before the send lets the last assertion prove that the refused login stored
            // no mail.
            var count = _fixture.Server.Mails.Count;

            var result = await CreateClient("wrong").SendMailAsync(Mail);

            Assert.Equal(-1, result.ErrCode);
            // 535 is the SMTP reply code for failed authentication. The test expects the server's
            // reply to appear at the start of ErrMsg.
            Assert.StartsWith("535", result.ErrMsg);
            Assert.Equal(count, _fixture.Server.Mails.Count);
        }

        [Fact]
        public async Task EmptySubjectOrNoReceiverIsRejected()
        {
            var client = CreateClient();

            var noSubject = await client.SendMailAsync(new StmpEmailMessage { Text = "<b>hi</b>", MailReceiverList = new List<string> { "a@example.com" } });
            var noReceiver = await client.SendMailAsync(new StmpEmailMessage { Subject = "hi", Text = "<b>hi</b>" });

            // An empty subject gives -3 and no receivers gives -2. The server never sends either
            // code, so both come from the client.
            Assert.Equal(-3, noSubject.ErrCode);
            Assert.Equal(-2, noReceiver.ErrCode);
        }
    }
}
