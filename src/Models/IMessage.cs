/*
 * Declares a contract for producing JSON text and a short-backed enum of notification channels
 * with display descriptions.
 */
using System.ComponentModel;

namespace RALVAVEX.NotifyMessage.Models
{
    public interface IMessage
    {
        string ToJson();
    }

    /// <summary>
    /// 通知类型
    /// </summary>
    public enum NoticeTypeEnum : short
    {
        [Description("钉钉")]
        钉钉 = 0,

        [Description("企业微信")]
        企业微信 = 1,
    }
}
