/*
 * Credentials and app agent id that WorkWeiXinMessageClient uses for tokens and sends.
 */
using Microsoft.Extensions.Configuration;

namespace RALVAVEX.NotifyMessage.Models.WorkWeiXin
{
    public class WorkWeiXinConfig
    {
        public string CorpID { get; set; }

        public string CorpSecret { get; set; }

        public int AppAgentId { get; set; }
    }
}
