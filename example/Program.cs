// 示例：调用方如何使用三个客户端，发往在 127.0.0.1 上运行的替身服务（dotnet run --project stubs/NotifyServer）
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using RALVAVEX.Cache;
using RALVAVEX.NotifyMessage;
using RALVAVEX.NotifyMessage.Models;
using RALVAVEX.NotifyMessage.Models.SendMessage;
using System;
using System.Collections.Generic;

// Both hosts are static properties of NotifyMessageClient, so they are set once, before the first
// send. The robot token, robot key and mail settings are read from the same file at each call
// below.
var configuration = new ConfigurationBuilder().SetBasePath(AppContext.BaseDirectory).AddJsonFile("appsettings.json").Build();
NotifyMessageClient.DingDingHost = configuration["DingDingHost"];
NotifyMessageClient.WorkWeiXinHost = configuration["WorkWeiXinHost"];

// Each send returns a SendResult. The local NotifyServer replies with errcode 0 and errmsg "ok"
// when it accepts a message, so anything else printed here is a failure.
void Print(string name, SendResult result) => Console.WriteLine($"{name}: errcode {result.ErrCode}, errmsg {result.ErrMsg}");

Print("钉钉机器人文本", await NotifyMessageClient.SendMessageAsync(NoticeTypeEnum.钉钉, configuration["DingDingToken"], "服务告警", new List<string> { "13800000000" }));
Print("企业微信机器人 Markdown", await NotifyMessageClient.SendMessageAsync(configuration["WorkWeiXinKey"], new MarkdownMessage(NoticeTypeEnum.企业微信) { Text = "# 日报\n> 一切正常" }));

// Unlike the static robot calls, this client is an instance built from configuration, a logger and
// a cache manager. The tests show it reuses one access token across sends, so keep one instance
// rather than creating one per message.
var workWeiXinClient = new WorkWeiXinMessageClient(configuration, NullLogger<WorkWeiXinMessageClient>.Instance, new MemoryCacheManager());
Print("企业微信应用文本", await workWeiXinClient.SendTextMessageToUsersAsync("服务告警", "zhangsan"));

// Text goes out as the HTML body; the tests read it back as HtmlBody. The SMTP host, port and
// sender credentials come from configuration.
Print("邮件", await new StmpSendMailClient(configuration).SendMailAsync(new StmpEmailMessage
{
    Subject = "日报",
    Text = "<h1>日报</h1><p>一切正常</p>",
    MailReceiverList = new List<string> { "ops@example.com" },
    MailCCList = new List<string> { "boss@example.com" },
}));
