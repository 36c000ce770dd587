using System.Collections.Generic;

namespace RALVAVEX.NotifyMessage.Models.SendMessage
{
    /// <summary>
    /// 使用SMTP服务器发送的邮件
    /// </summary>
    public class StmpEmailMessage
    {
        /// <summary>
        /// Both address lists start empty, so callers can add to them without null checks; Subject
        /// and Text stay null until assigned.
        /// </summary>
        public StmpEmailMessage()
        {
        
        }

        /// <summary>
        /// 收件，邮箱地址列表
        /// </summary>
        public List<string> MailReceiverList { get; set; } = new();

        /// <summary>
        /// 抄送。邮箱地址列表
        /// </summary>
        public List<string> MailCCList { get; set; } = new List<string>();

        /// <summary>
        /// 邮件标题。
        /// </summary>
        public string Subject { get; set; }

        /// <summary>
        /// 邮件内容文本。支持HTML
        /// </summary>
        public string Text { get; set; }
    }
}
