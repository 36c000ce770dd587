/*
 * Enumerates push message kinds; without explicit values they count from zero, so text is 0 and
 * taskcard is 10.
 */
namespace RALVAVEX.NotifyMessage.Models.WorkWeiXin.MessagePush
{
    /// <summary>
    /// 消息类型
    /// </summary>
    public enum MessageTypeEnum
    {
        text,
        image,
        voice,
        video,
        file,
        textcard,
        news,
        mpnews,
        markdown,
        miniprogram_notice,
        taskcard
    }
}
