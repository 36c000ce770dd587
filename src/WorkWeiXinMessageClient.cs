/*
 * Pushes application messages for one WeCom app, identified by its agent id, through the
 * message/send API. Each public send checks the recipients with CheckParams, builds a text or
 * markdown message with '|'-joined recipient ids, then resolves the send URL. Resolving it needs
 * an access token, which GetAccessTokenAsync takes from the cache or gets from RefreshAccessToken.
 * RefreshAccessToken fetches the token with the corp id and secret and caches it. Results come
 * back as MessagePushResult, including validation failures that never reach the network.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using RALVAVEX.Cache;
using RALVAVEX.NotifyMessage.Models.WorkWeiXin;
using RALVAVEX.NotifyMessage.Models.WorkWeiXin.MessagePush;
using RALVAVEX.Utility.Extenisons;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace RALVAVEX.NotifyMessage
{
    public class WorkWeiXinMessageClient
    {
        private readonly WorkWeiXinConfig _workWeiXinConfig;
        private readonly IConfiguration _configuration;
        private readonly ILogger<WorkWeiXinMessageClient> _logger;
        private readonly ICacheManager _cacheManager;

        private readonly int AppAgentId;
        /// <summary>
        /// Without an explicit config, WorkWX_CorpID, WorkWX_CorpSecret and WorkWX_AppAgentId are
        /// read from configuration. A missing agent id makes GetValue&lt;int&gt; yield 0, which the
        /// check below rejects with an exception.
        /// </summary>
        public WorkWeiXinMessageClient(IConfiguration configuration, ILogger<WorkWeiXinMessageClient> logger, ICacheManager cacheManager, WorkWeiXinConfig config = null)
        {
            _configuration = configuration;
            _logger = logger;
            _cacheManager = cacheManager;

            if (config == null)
            {
                _workWeiXinConfig = new WorkWeiXinConfig()
                {
                    CorpID = _configuration.GetValue<string>("WorkWX_CorpID"),
                    CorpSecret = _configuration.GetValue<string>("WorkWX_CorpSecret"),
                    AppAgentId = _configuration.GetValue<int>("WorkWX_AppAgentId"),
                };
            }
            else
            {
                _workWeiXinConfig = config;
            }
            AppAgentId = _workWeiXinConfig?.AppAgentId ?? 0;
            if (AppAgentId <= 0)
            {
                throw new Exception("请配置企业微信应用的AppAgentId，AgentId可在企业微信管理后台查看");
            }
        }



        /// <summary>
        /// access_tokenKey
        /// </summary>
        private string AccessTokenCacheKey { get { return $"WorkWeiXin:App_{AppAgentId}:AccessToken"; } }

        /// <summary>
        /// /刷新AccessToken
        /// </summary>
        /// <returns></returns>
        private async Task<string> RefreshAccessToken()
        {
            // Requests a token with the corp id and secret; any non-zero errcode, including the -1
            // WebHelper produces for HTTP failures, is logged and yields null.
            string url = $"{NotifyMessageClient.WorkWeiXinHost}/cgi-bin/gettoken?corpid={ _workWeiXinConfig.CorpID}&corpsecret={ _workWeiXinConfig.CorpSecret}";
            var token = await WebHelper.GetAsync<WorkWeiXinAccessToken>(url);
            if (token.ErrCode != 0)
            {
                _logger.LogWarning($"获取企业微信AccessToken出现问题，错误信息：{token.ErrMsg}");
                return null;
            }
            // Stored under a key scoped by agent id, so apps sharing one cache keep separate
            // tokens; agent 1000002 uses "WorkWeiXin:App_1000002:AccessToken". ExpireAsync then
            // applies the server's expires_in, where 7200 becomes a two-hour TimeSpan.
            await _cacheManager.SetAsync(AccessTokenCacheKey, token.AccessToken, 120, "", true, false);
            await _cacheManager.ExpireAsync(AccessTokenCacheKey, TimeSpan.FromSeconds(token.ExpiresIn));
            return token.AccessToken;
        }

        /// <summary>
        /// 获取AccessToken
        /// 1、缓存有直接返回
        /// 2、没有自动请求并缓存返回
        /// </summary>
        /// <returns></returns>
        private async Task<string> GetAccessTokenAsync()
        {
            // A missing or whitespace-only cached value counts as absent and triggers a refresh.
            var cacheToken = await _cacheManager.GetAsync<string>(AccessTokenCacheKey);
            if (!string.IsNullOrWhiteSpace(cacheToken))
            {
                return cacheToken;
            }
            return await RefreshAccessToken();
        }

        /// <summary>
        /// 获取发送消息地址
        /// </summary>
        /// <returns></returns>
        private async Task<string> GetSendMessageUrlAsync()
        {
            var access_token = await GetAccessTokenAsync();
            return $"{NotifyMessageClient.WorkWeiXinHost}/cgi-bin/message/send?access_token={access_token}";
        }

        #region 消息推送接口
        /// <summary>
        /// Returns (true, null) when the recipients are acceptable, otherwise (false, error
        /// result). Because &amp;&amp; binds before ||, the empty check fires when all three lists
        /// are null, or when all three are given and empty. More than 1000 users, or more than 100
        /// parties or tags, are refused; 1001 users return "users，最多支持1000个".
        /// </summary>
        private (bool, MessagePushResult) CheckParams(List<string> users, List<string> parties = null, List<string> tags = null)
        {
            if (users == null && parties == null && tags == null || users?.Count == 0 && parties?.Count == 0 && tags?.Count == 0)
            {
                return (false, new MessagePushResult { ErrCode = -1, ErrMsg = "touser、toparty、totag不能同时为空" });
            }
            if (users?.Count > 1000)
            {
                return (false, new MessagePushResult { ErrCode = -1, ErrMsg = @"users，最多支持1000个" });
            }
            if (parties?.Count > 100 || tags?.Count > 100)
            {
                return (false, new MessagePushResult { ErrCode = -1, ErrMsg = @"parties、tags最多支持100个" });
            }
            return (true, null);
        }

        //发送文本消息
        public async Task<MessagePushResult> SendTextMessageAsync(string content, List<string> users, List<string> parties = null, List<string> tags = null)
        {
            var (result, error) = CheckParams(users, parties, tags);
            if (!result)
            {
                return error;
            }

            // Each recipient list is turned into one '|'-separated string through ListJoin.
            TextMessage message = new TextMessage()
            {
                Text = new TextData() { Content = content },
                ToUser = users.ListJoin("|", true),
                ToParty = parties.ListJoin("|", true),
                ToTag = tags.ListJoin("|", true),
                AgentId = AppAgentId,
            };

            // The token lookup and the post happen only after validation, so rejected recipients
            // cost no network call.
            return await WebHelper.PostAsync<MessagePushResult>(await GetSendMessageUrlAsync(), JsonConvert.SerializeObject(message));
        }

        //发送Markdown消息
        public async Task<MessagePushResult> SendMarkdownMessageAsync(string content, List<string> users, List<string> parties = null, List<string> tags = null)
        {
            var (isSuccess, error) = CheckParams(users, parties, tags);
            if (!isSuccess)
            {
                return error;
            }
            // Unlike the text variant, null lists stay null here and are written as JSON nulls;
            // users ["a","b"] give touser "a|b".
            MarkdownMessage message = new MarkdownMessage()
            {
                Markdown = new MarkdownData() { Content = content },
                ToUser = users == null ? null : string.Join("|", users),
                ToParty = parties == null ? null : string.Join("|", parties),
                ToTag = tags == null ? null : string.Join("|", tags),
                AgentId = AppAgentId,
            };
            return await WebHelper.PostAsync<MessagePushResult>(await GetSendMessageUrlAsync(), JsonConvert.SerializeObject(message));
        }


        //发送文本消息
        public async Task<MessagePushResult> SendTextMessageToUsersAsync(string content, params string[] users)
        {
            // Users-only shortcut: the params array becomes the user list, and parties and tags
            // are passed as null.
            return await SendTextMessageAsync(content, users.ToList(), null, null);
        }
        //发送Markdown消息
        public async Task<MessagePushResult> SendMarkdownMessageToUsersAsync(string content, params string[] users)
        {
            return await SendMarkdownMessageAsync(content, users.ToList(), null, null);
        }
        #endregion
    }
}
