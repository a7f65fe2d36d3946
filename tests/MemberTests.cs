/*
 * Drives the member panel of a form opened on Ui's shared UI thread. One test starts members.exe
 * under mono, reads the code it prints, signs in, and then checks that a second form restores the
 * session and that logging out ends it. The other tests call the form's Sync or log in against a
 * listener at Ui.Members that gives one fixed reply, and check how each reply or failure changes
 * the badge, the saved session file and the error message.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

/// <summary>The member panel against the members stand-in, and Sync against replies the test serves.</summary>
public class MemberTests : IDisposable
{
    readonly string session = Path.Combine(Ui.Dir, "account.bin");
    readonly Form f;

    public MemberTests()
    {
        Directory.CreateDirectory(Ui.Dir);
        // Deleting account.bin and pass.txt before the form opens makes it start signed out and
        // without a pass.
        File.Delete(session); File.Delete(Path.Combine(Ui.Dir, "pass.txt"));
        f = Ui.Open();
    }
    public void Dispose() { Ui.Close(f); File.Delete(session); }

    [Fact]
    public void LoginWithTheMailedCodeIsSavedRestoredAndEndedByLogout()
    {
        string exe = Path.Combine(Path.GetDirectoryName(typeof(Ui).Assembly.Location), "members.exe");
        using (Process members = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + Ui.Members) { UseShellExecute = false, RedirectStandardOutput = true }))
        {
            Form g = null;
            try
            {
                members.StandardOutput.ReadLine();
                Ui.Set(f, "email", "new@user.test");
                Ui.Click(f, "发送验证码");
                Assert.Equal("验证码已发送至 new@user.test", Ui.Box(f));
                string mail;
                while (!(mail = members.StandardOutput.ReadLine()).StartsWith("mail to new@user.test")) { }
                Ui.Set(f, "pin", "x");
                Ui.Click(f, "登录 / 注册");
                Assert.Equal("验证码错误或已过期", Ui.Box(f));
                Ui.Set(f, "pin", mail.Substring(mail.Length - 6));
                Ui.Click(f, "登录 / 注册");
                Ui.Until(f, "login", "退出登录");
                Assert.True(File.Exists(session));
                Assert.Equal("免费版", Ui.Text(f, "badge"));
                Ui.Close(f);

                // A new form must restore the session from account.bin and show the email without
                // a new login.
                g = Ui.Open();
                Ui.Until(g, "email", "new@user.test");
                Assert.Equal("退出登录", Ui.Text(g, "login"));
                Ui.Click(g, "退出登录");
                Ui.Until(g, "login", "登录 / 注册");
                Assert.False(File.Exists(session));
                Assert.Equal("", Ui.Text(g, "email"));
            }
            finally { members.Kill(); if (g != null) Ui.Close(g); }
        }
    }

    static Action<HttpListenerContext> Reply(string text, int status = 200) => c =>
    {
        byte[] b = Encoding.UTF8.GetBytes(text);
        c.Response.StatusCode = status;
        c.Response.OutputStream.Write(b, 0, b.Length);
    };

    /// <summary>Runs Sync on the form's thread with a token set, against handle or no server at all.</summary>
    bool Sync(Action<HttpListenerContext> handle)
    {
        // With a null handle nothing listens at Ui.Members, so Sync meets a failed connection.
        HttpListener l = handle == null ? null : Ui.Serve(Ui.Members, handle);
        try
        {
            Ui.On(f, () => Ui.App.GetField("token", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(f, "t"));
            // The Task is started on the form's thread but is waited on from the test thread,
            // which leaves the UI thread free to run the continuations that are posted to it.
            return Ui.On(f, () => (Task<bool>)Ui.Call(f, "Sync")).GetAwaiter().GetResult();
        }
        finally { l?.Close(); }
    }

    [Fact]
    public void SyncConfirmsOnlyAPaidPlan()
    {
        // The fields are email, plan, expiry, joined, session count and server time. The expiry
        // 1767225600000 ms is shown in local time in the badge.
        Assert.True(Sync(Reply("a@b.c|年度|1767225600000|0|1|0")));
        Assert.Equal("Pro 年度 · 至 " + DateTimeOffset.FromUnixTimeMilliseconds(1767225600000).LocalDateTime.ToString("yyyy-MM-dd HH:mm"), Ui.Text(f, "badge"));
        Assert.Equal("a@b.c", Ui.Text(f, "email"));
        Assert.False(Sync(Reply("a@b.c|免费|0|0|1|0")));
        Assert.Equal("免费版", Ui.Text(f, "badge"));
    }

    [Fact]
    public void ServiceErrorsBecomeTheirMessages()
    {
        Assert.Equal("请稍后刷新账户", Assert.Throws<Exception>(() => Sync(Reply("a@b.c|年度|0"))).Message);
        Assert.Equal("请稍后再试，会员服务尚未上线", Assert.Throws<Exception>(() => Sync(Reply("<html></html>"))).Message);
        Assert.Equal("请检查网络连接。", Assert.Throws<Exception>(() => Sync(null)).Message);
        // A 500 status with a 101-character body is expected to give the generic service message,
        // not the body text.
        Assert.Equal("会员服务暂不可用", Assert.Throws<Exception>(() => Sync(Reply(new string('x', 101), 500))).Message);

        File.WriteAllText(session, "saved");
        // A 401 must also clear the token and delete the saved session file.
        Assert.Equal("请重新登录", Assert.Throws<Exception>(() => Sync(Reply("请重新登录", 401))).Message);
        Assert.Equal("", (string)Ui.On(f, () => Ui.Get(f, "token")));
        Assert.False(File.Exists(session));

        // Every path gets the reply "abc" here, so the login reply cannot be used and no session
        // may be saved.
        using (Ui.Serve(Ui.Members, Reply("abc")))
        {
            Ui.Set(f, "email", "a@b.c"); Ui.Set(f, "pin", "123456");
            Ui.Click(f, "登录 / 注册");
            Assert.Equal("登录失败", Ui.Box(f));
        }
        Assert.False(File.Exists(session));
    }
}
