// Stand-in for the members web service (sign-in and billing), so the member panel can be tried on
// this machine. It takes the form bodies that App.Api posts to api/send, api/login, api/logout and
// api/me, "mails" each code by printing it on this console, never answers a paid plan, and serves
// a plain account page. Usage: mono members.exe http://localhost:8765/
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;

class Members
{
    static void Main(string[] args)
    {
        var codes = new Dictionary<string, string>();
        var sessions = new Dictionary<string, string>();
        var joined = new Dictionary<string, long>();
        var random = RandomNumberGenerator.Create();
        var listener = new HttpListener();
        listener.Prefixes.Add(args.Length > 0 ? args[0] : "http://localhost:8765/");
        listener.Start();
        Console.WriteLine("members stand-in listening on " + listener.Prefixes.First());
        while (true)
        {
            HttpListenerContext c = listener.GetContext();
            var form = new StreamReader(c.Request.InputStream).ReadToEnd().Split('&').Select(p => p.Split('=')).Where(p => p.Length == 2)
                .ToDictionary(p => p[0], p => Uri.UnescapeDataString(p[1].Replace('+', ' ')));
            string email = form.ContainsKey("email") ? form["email"] : "", pin = form.ContainsKey("pin") ? form["pin"] : "", token = form.ContainsKey("token") ? form["token"] : "", code, text;
            int status = 200;
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            byte[] bytes = new byte[32];
            switch (c.Request.Url.AbsolutePath)
            {
                case "/api/send":
                    if (email == "") { status = 400; text = "请填写邮箱"; break; }
                    random.GetBytes(bytes);
                    codes[email] = (BitConverter.ToUInt32(bytes, 0) % 1000000).ToString("D6");
                    Console.WriteLine("mail to " + email + ": code " + codes[email]);
                    text = "验证码已发送至 " + email;
                    break;
                case "/api/login":
                    if (!codes.TryGetValue(email, out code) || code != pin) { status = 400; text = "验证码错误或已过期"; break; }
                    codes.Remove(email);
                    random.GetBytes(bytes);
                    text = BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
                    sessions[text] = email;
                    if (!joined.ContainsKey(email)) joined[email] = now;
                    break;
                case "/api/me":
                    if (!sessions.TryGetValue(token, out email)) { status = 401; text = "请重新登录"; break; }
                    // email | plan | expiry | joined | sessions of this email | server time, all in Unix ms.
                    text = string.Join("|", email, "免费", 0, joined[email], sessions.Values.Count(e => e == email), now);
                    break;
                case "/api/logout":
                    sessions.Remove(token);
                    text = "已退出登录";
                    break;
                case "/account":
                    c.Response.ContentType = "text/html; charset=utf-8";
                    text = "<!DOCTYPE html><html><head><title>会员中心 (stand-in)</title></head><body><h1>会员中心</h1><p>This stand-in sells nothing: every account stays on the free plan.</p></body></html>";
                    break;
                default:
                    status = 404; text = "not found";
                    break;
            }
            Console.WriteLine(c.Request.HttpMethod + " " + c.Request.Url.AbsolutePath + " -> " + status);
            byte[] reply = Encoding.UTF8.GetBytes(text);
            c.Response.StatusCode = status;
            c.Response.OutputStream.Write(reply, 0, reply.Length);
            c.Response.Close();
        }
    }
}
