// 替身：厂商的 Web 服务器（HTTP）——崩溃报告 /IMServer/clientException、单点登录 /sso.action、
// 找回密码与注册页、帮助页，以及代替手机扫码的二维码确认 /qr/confirm。
using System;
using System.IO;
using System.Net;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;

namespace ImServer
{
    public static class HttpSite
    {
        private static readonly object logLock = new object();

        /// <summary>日志文件放在程序目录的 logs/ 下</summary>
        public static void AppendLog(string file, string text)
        {
            string dir = Path.Combine(AppContext.BaseDirectory, "logs");
            lock (logLock)
            {
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, file), text + Environment.NewLine, new UTF8Encoding(false));
            }
        }

        private static IResult Page(string title, string body)
        {
            return Results.Content("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>" + WebUtility.HtmlEncode(title) + "</title></head><body><h1>"
                + WebUtility.HtmlEncode(title) + "</h1>" + body + "</body></html>", "text/html; charset=utf-8");
        }

        private static string P(string text)
        {
            return "<p>" + WebUtility.HtmlEncode(text) + "</p>";
        }

        public static void Map(WebApplication app, Store store)
        {
            // 崩溃报告：正文是单引号的类JSON，能解析就摘要打印，原文追加到 logs/clientException.log
            app.MapPost("/IMServer/clientException", async (HttpRequest req) =>
            {
                string body = await new StreamReader(req.Body, Encoding.UTF8).ReadToEndAsync();
                AppendLog("clientException.log", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + body);
                string summary;
                try
                {
                    JObject o = JObject.Parse(body);
                    string error = (string)o["errorInfo"] ?? "";
                    summary = string.Format("企业 {0} 用户 {1} 版本 {2}：{3}", o["entId"], o["contactId"], o["clientVersion"], error.Split('\n')[0]);
                }
                catch (Exception)
                {
                    summary = body.Length > 300 ? body.Substring(0, 300) + "…" : body;
                }
                Console.WriteLine("崩溃报告：" + summary);
                return Results.Text("ok");
            });

            // 单点登录：token 来自 TXL 600（或 WS 605），model 为 UrlEncode(Base64(UTF-8))，查询串已做了URL解码
            app.MapGet("/sso.action", (string token, string source, string model) =>
            {
                UrlToken t = store.FindUrlToken(token);
                string target;
                try
                {
                    target = Encoding.UTF8.GetString(Convert.FromBase64String(model ?? ""));
                }
                catch (FormatException)
                {
                    target = model;
                }
                Console.WriteLine("单点登录：token {0} {1}，model {2}", token, t == null ? "无效" : "→ " + t.Owner.Name, target);
                if (t == null)
                {
                    return Results.Content("<!DOCTYPE html><html><body><h1>单点登录失败</h1>" + P("token 无效或已过期：" + token) + "</body></html>", "text/html; charset=utf-8", null, 403);
                }
                return Page("单点登录", P("token：" + token) + P("用户：" + t.Owner.Name + "（" + t.Owner.Mobile + "），企业 " + t.Owner.EntId)
                    + P("来源：" + source) + P("model：" + target));
            });

            app.MapGet("/ZALTENIA/findPwdStep1.action", () => Page("找回密码", P("第一步：输入手机号，获取短信验证码。")));
            app.MapGet("/ZALTENIA/toReg.action", () => Page("注册", P("输入手机号与密码注册新用户。")));
            app.MapGet("/help.html", () => Page("帮助", P("ZALTENIA 使用帮助。")));

            // 代替手机扫码：确认二维码（qr 省略时取最新的一个），例如 /qr/confirm?mobile=13800000001
            app.MapGet("/qr/confirm", (string mobile, string qr, long? entId) =>
            {
                string result = store.ConfirmQr(qr, mobile, entId ?? 0);
                Console.WriteLine("二维码确认：" + result);
                return Results.Text(result + "\n", "text/plain; charset=utf-8");
            });
        }
    }
}
