/*
 * Sends HTML mail over SMTP with MailKit, using sender, password, server and port read from
 * configuration. The constructor copies those settings into static fields, so all instances share
 * them and the most recently constructed client's values apply. SendMailAsync validates the
 * request, builds a MimeMessage, then connects, authenticates, sends and disconnects in that
 * order, reporting the outcome as a SendResult code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MailKit.Net.Smtp;
using Microsoft.Extensions.Configuration;
using MimeKit;
using RALVAVEX.NotifyMessage.Models.SendMessage;
using RALVAVEX.Utility;

namespace RALVAVEX.NotifyMessage
{
    public class StmpSendMailClient
    {
        private static string MailSender = string.Empty;
        private static string MailSenderPassword = string.Empty;
        private static string MailSmtpServer = string.Empty;
        private static int MailPort = 0;

        private readonly IConfiguration _configuration;

        public StmpSendMailClient(IConfiguration configuration)
        {
            _configuration = configuration;

            MailSender = _configuration.GetValue<string>("MailSender");
            MailSenderPassword = _configuration.GetValue<string>("MailSenderPassword");
            MailSmtpServer = _configuration.GetValue<string>("MailSmtpServer");
            MailPort = _configuration.GetValue<int>("MailPort");
        }

        /// <summary>
        /// Result codes: -3 when subject or text is empty, -2 when there is no receiver, -1 with
        /// the exception message on any failure while building or sending, and 0 on success. The CC
        /// list may be null or empty.
        /// </summary>
        public async Task<SendResult> SendMailAsync(StmpEmailMessage stmpEmail)
        {
            try
            {
                if (string.IsNullOrEmpty(stmpEmail.Subject) || string.IsNullOrEmpty(stmpEmail.Text))
                {
                    return new SendResult() { ErrMsg = "邮件信息内容为空", ErrCode = -3 };
                }
                if (!(stmpEmail.MailReceiverList != null && stmpEmail.MailReceiverList.Count > 0))
                {
                    return new SendResult() { ErrMsg = "收件人为空", ErrCode = -2 };
                }

                MimeMessage email = new MimeMessage();
                email.From.Add(MailboxAddress.Parse(MailSender));
                email.To.AddRange(ConvertEmail(stmpEmail.MailReceiverList));
                email.Cc.AddRange(ConvertEmail(stmpEmail.MailCCList));
                email.Subject = stmpEmail.Subject;
                // The body is always sent as HTML, so plain text containing markup is rendered
                // rather than shown.
                email.Body = new TextPart(MimeKit.Text.TextFormat.Html)
                {
                    Text = stmpEmail.Text
                };

                using (var smtpClient = new SmtpClient())
                {
                    // SecureSocketOptions.Auto lets MailKit choose between SSL-on-connect and
                    // STARTTLS from the port and what the server offers.
                    await smtpClient.ConnectAsync(host: MailSmtpServer, port: MailPort, MailKit.Security.SecureSocketOptions.Auto).ConfigureAwait(false);
                    await smtpClient.AuthenticateAsync(MailSender, MailSenderPassword).ConfigureAwait(false);
                    await smtpClient.SendAsync(email).ConfigureAwait(false);
                    await smtpClient.DisconnectAsync(true).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.ForContext<StmpSendMailClient>().ForContext("model", stmpEmail, true).Error(ex, $"from:{MailSender} to:{stmpEmail.MailReceiverList} 发送邮件失败");
                return new SendResult { ErrMsg = ex.Message, ErrCode = -1 };
            }
            return new SendResult { ErrMsg = string.Empty, ErrCode = 0 };
        }

        private List<MailboxAddress> ConvertEmail(List<string> mailList)
        {
            List<MailboxAddress> mailAddressList = new List<MailboxAddress>();
            if (mailList == null || !mailList.Any())
            {
                return mailAddressList;
            }

            foreach (var item in mailList)
            {
                if (!item.IsEmpty())
                {
                    mailAddressList.AddRange(item.Split(new[] { ';', '\n' }).Select(c => new MailboxAddress(c, c)));
                }
            }
            return mailAddressList;
        }
    }
}
