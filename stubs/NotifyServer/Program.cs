// 替身服务：代替本机无法访问的钉钉机器人、企业微信机器人、企业微信应用消息接口、存放图片的网站和 SMTP 服务器。
// 按真实服务的规则检查本库发送的字段，接受的消息打印为一行并保存在内存中，供测试读取。
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using MimeKit;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SmtpServer;
using SmtpServer.Authentication;
using SmtpServer.Protocol;
using SmtpServer.Storage;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace NotifyServer
{
    public class Server : IMessageStore
    {
        /// <summary>
        /// 接受的消息：服务名与消息体
        /// </summary>
        public ConcurrentQueue<(string Service, JObject Body)> Messages { get; } = new();

        /// <summary>
        /// 接受的邮件
        /// </summary>
        public ConcurrentQueue<MimeMessage> Mails { get; } = new();

        /// <summary>
        /// 已发放的 access_token 数
        /// </summary>
        public int TokensIssued;

        public WebApplication App { get; private set; }

        public string Url => App.Urls.First();

        private IConfiguration _settings;

        /// <summary>
        /// 已发放的 access_token 及其过期时间
        /// </summary>
        private readonly ConcurrentDictionary<string, DateTime> _tokens = new();

        public static async Task Main(string[] args)
        {
            var server = await StartAsync(args);
            await server.App.WaitForShutdownAsync();
        }

        public static async Task<Server> StartAsync(params string[] args)
        {
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
            // This serves plain HTTP on loopback only, whereas the real DingTalk and WeCom APIs
            // are HTTPS endpoints. With HttpPort=0, as the tests pass, the OS picks the port that
            // Url later reports.
            builder.WebHost.UseUrls($"http://127.0.0.1:{builder.Configuration["HttpPort"]}");
            var server = new Server { _settings = builder.Configuration };
            var app = server.App = builder.Build();
            app.MapPost("/robot/send", server.DingDingRobotAsync);
            app.MapPost("/cgi-bin/webhook/send", server.WorkWeiXinRobotAsync);
            app.MapGet("/cgi-bin/gettoken", server.GetToken);
            app.MapPost("/cgi-bin/message/send", server.AppMessageAsync);
            app.MapGet("/files/{name}", (string name) =>
            {
                var path = Path.Combine(server._settings["FilesFolder"], name);
                return File.Exists(path) ? Results.Bytes(File.ReadAllBytes(path)) : Results.NotFound();
            });
            await app.StartAsync();

            // SMTP：不使用 TLS，允许明文 AUTH PLAIN/LOGIN，只接受设置中的用户
            var smtpPort = server._settings.GetValue<int>("SmtpPort");
            var options = new SmtpServerOptionsBuilder().ServerName("127.0.0.1")
                .Endpoint(endpoint => endpoint.Endpoint(new IPEndPoint(IPAddress.Loopback, smtpPort)).AllowUnsecureAuthentication(true).AuthenticationRequired(true))
                .Build();
            var services = new SmtpServer.ComponentModel.ServiceProvider();
            services.Add(new DelegatingUserAuthenticator((user, password) => user == server._settings["MailUser"] && password == server._settings["MailPassword"]));
            services.Add(server);
            _ = new SmtpServer.SmtpServer(options, services).StartAsync(app.Lifetime.ApplicationStopping);
            Console.WriteLine($"NotifyServer: {server.Url}, SMTP 127.0.0.1:{smtpPort}");
            return server;
        }

        private async Task<IResult> DingDingRobotAsync(HttpRequest request)
        {
            // Only the access_token is checked here. A real DingTalk robot with signing turned on
            // would also require valid timestamp and sign parameters.
            if (!_settings.GetSection("DingDingTokens").Get<string[]>().Contains(request.Query["access_token"].ToString()))
            {
                return Reply(300001, "token is not exist");
            }
            var body = JObject.Parse(await new StreamReader(request.Body).ReadToEndAsync());
            var type = (string)body["msgtype"];
            var missing = type == null || body[type] is not JObject ? "msgtype" : type switch
            {
                "text" => Missing(body, "text.content"),
                "markdown" => Missing(body, "markdown.title", "markdown.text"),
                "link" => Missing(body, "link.title", "link.text", "link.messageUrl"),
                _ => null,
            };
            return missing != null ? Reply(40035, "缺少参数 " + missing) : Accept("钉钉", body);
        }

        private async Task<IResult> WorkWeiXinRobotAsync(HttpRequest request)
        {
            if (!_settings.GetSection("WorkWeiXinKeys").Get<string[]>().Contains(request.Query["key"].ToString()))
            {
                return Reply(93000, "invalid webhook url");
            }
            var body = JObject.Parse(await new StreamReader(request.Body).ReadToEndAsync());
            var type = (string)body["msgtype"];
            var missing = type == null || body[type] is not JObject ? "msgtype" : type switch
            {
                "text" => Missing(body, "text.content"),
                "markdown" => Missing(body, "markdown.content"),
                "news" => Missing(body, "news.articles[0].title", "news.articles[0].url"),
                "image" => Missing(body, "image.base64", "image.md5"),
                _ => null,
            };
            if (missing == null && type == "image"
                && Convert.ToHexStringLower(MD5.HashData(Convert.FromBase64String((string)body["image"]["base64"]))) != (string)body["image"]["md5"])
            {
                return Reply(301019, "media md5 not match");
            }
            return missing != null ? Reply(40035, "missing " + missing) : Accept("企业微信", body);
        }

        private IResult GetToken(HttpRequest request)
        {
            if (request.Query["corpid"] != _settings["CorpId"] || request.Query["corpsecret"] != _settings["CorpSecret"])
            {
                return Reply(40001, "invalid corpid or corpsecret");
            }
            var token = Guid.NewGuid().ToString("N");
            // The token lifetime can be set here through TokenExpiresIn so that tests can make a
            // token expire within a second. The real WeCom gettoken takes no such parameter.
            var expiresIn = _settings.GetValue("TokenExpiresIn", 7200);
            _tokens[token] = DateTime.UtcNow.AddSeconds(expiresIn);
            Interlocked.Increment(ref TokensIssued);
            return Results.Json(new { errcode = 0, errmsg = "ok", access_token = token, expires_in = expiresIn });
        }

        private async Task<IResult> AppMessageAsync(HttpRequest request)
        {
            if (!_tokens.TryGetValue(request.Query["access_token"].ToString(), out var expires))
            {
                return Reply(40014, "invalid access_token");
            }
            if (expires < DateTime.UtcNow)
            {
                return Reply(42001, "access_token expired");
            }
            var body = JObject.Parse(await new StreamReader(request.Body).ReadToEndAsync());
            if ((int?)body["agentid"] != _settings.GetValue<int>("AgentId"))
            {
                return Reply(40056, "invalid agentid");
            }
            foreach (var field in new[] { "touser", "toparty", "totag" })
            {
                body[field] = new JArray(((string)body[field] ?? "").Split('|', StringSplitOptions.RemoveEmptyEntries));
            }
            if (!body["touser"].Any() && !body["toparty"].Any() && !body["totag"].Any())
            {
                return Reply(40031, "touser, toparty and totag are all empty");
            }
            var missing = (string)body["msgtype"] switch
            {
                "text" => Missing(body, "text.content"),
                "markdown" => Missing(body, "markdown.content"),
                _ => "msgtype",
            };
            return missing != null ? Reply(40035, "missing " + missing) : Accept("企业微信应用", body);
        }

        public async Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction, ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
        {
            var mail = await MimeMessage.LoadAsync(new MemoryStream(buffer.ToArray()), cancellationToken);
            string Addresses(InternetAddressList list) => string.Join(",", list.Mailboxes.Select(c => c.Address));
            Console.WriteLine($"邮件: from {Addresses(mail.From)} to {Addresses(mail.To)} cc {Addresses(mail.Cc)} subject {mail.Subject}");
            Mails.Enqueue(mail);
            return SmtpResponse.Ok;
        }

        private static string Missing(JObject body, params string[] paths)
        {
            return paths.FirstOrDefault(path => string.IsNullOrEmpty((string)body.SelectToken(path)));
        }

        private IResult Accept(string service, JObject body)
        {
            Console.WriteLine($"{service}: {body.ToString(Formatting.None)}");
            Messages.Enqueue((service, body));
            return Reply(0, "ok");
        }

        private static IResult Reply(int errcode, string errmsg)
        {
            return Results.Json(new { errcode, errmsg });
        }
    }
}
