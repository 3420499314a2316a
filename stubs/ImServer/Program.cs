// 替身：厂商的服务器（一个控制台程序，全部监听 127.0.0.1）——
//   TXL 通讯录/登录服务器（TCP，TxlServer.cs）、Web 服务器（HTTP：崩溃报告、单点登录、找回密码/注册页，HttpSite.cs）、
//   IM 消息服务器（WebSocket，与 HTTP 同一个 Kestrel）、文件服务器（TCP）。
// 数据来自种子文件（Store.cs：企业、部门、联系人、密码、头像颜色、短信验证码、更新），文件改动后自动重读。
// 启动：dotnet run --project stubs/ImServer -- --txl 7001 --http 7002 --ws 7003 --file 7004 --data stubs/ImServer/seed.json
using System;
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Logging;

namespace ImServer
{
    /// <summary>命令行参数：各端口、监听地址、种子文件</summary>
    public class Options
    {
        public string Host = "127.0.0.1";
        public int TxlPort = 7001, HttpPort = 7002, WsPort = 7003, FilePort = 7004;
        public string Data = "stubs/ImServer/seed.json";

        public static Options Parse(string[] args)
        {
            Options o = new Options();
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                string v = args[i + 1];
                switch (args[i])
                {
                    case "--txl": o.TxlPort = int.Parse(v); break;
                    case "--http": o.HttpPort = int.Parse(v); break;
                    case "--ws": o.WsPort = int.Parse(v); break;
                    case "--file": o.FilePort = int.Parse(v); break;
                    case "--data": o.Data = v; break;
                    case "--host": o.Host = v; break;
                    default: throw new ArgumentException("未知参数：" + args[i]);
                }
            }
            return o;
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            Options opt = Options.Parse(args);
            Store store = new Store(opt.Data);
            new TxlServer(store, opt).Start();
            FileServer.Start(opt.Host, opt.FilePort, System.IO.Path.Combine(System.IO.Path.GetDirectoryName(store.Path), "files"));

            // HTTP 与 WebSocket 同一个 Kestrel：崩溃报告发往 msgServer（WS 端口），所以网页路由在两个端口上都应答
            WebApplicationBuilder builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            builder.WebHost.ConfigureKestrel(k =>
            {
                k.Listen(IPAddress.Parse(opt.Host), opt.HttpPort);
                k.Listen(IPAddress.Parse(opt.Host), opt.WsPort);
            });
            WebApplication app = builder.Build();
            HttpSite.Map(app, store);
            WsServer.MapWs(app, store, opt);
            Console.WriteLine("ImServer: TXL {0}:{1}, HTTP {2}, WS {3}, FILE {4}, 数据 {5}, 日志 {6}", opt.Host, opt.TxlPort, opt.HttpPort, opt.WsPort, opt.FilePort,
                store.Path, System.IO.Path.Combine(AppContext.BaseDirectory, "logs"));
            app.Run();
        }
    }
}
