/*
 * Calls the program's static members by reflection. Main is started on its own STA thread and must
 * show the free badge; Id must accept the listed YouTube link forms and refuse other lines. Args
 * must build the yt-dlp command line for each format and subtitle choice, and Verify and License
 * must refuse malformed, expired or wrongly signed passes.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class StartTests
{
    [Fact]
    public void MainOpensTheWindowWithTheFreeBadge()
    {
        File.Delete(Path.Combine(Ui.Dir, "pass.txt"));
        // Main runs its own message loop, so it gets its own STA thread, apart from Ui's host
        // thread.
        var t = new Thread(() => Ui.Call(null, "Main"));
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        Form f = null;
        // Polls every 100 ms for up to 300 tries, about 30 s, for an open form of the program's
        // App type.
        for (int i = 0; i < 300 && f == null; i++) { Thread.Sleep(100); f = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.GetType() == Ui.App); }
        Assert.NotNull(f);
        Assert.True(Directory.Exists(Ui.Dir));
        Assert.Equal("免费版", Ui.Text(f, "badge"));
        Ui.Close(f);
        // Join succeeding means Main returned once its form was closed.
        Assert.True(t.Join(10000));
    }

    /// <summary>
    /// Each form yields the same 11-character id: the v parameter in any position, shorts, live and
    /// embed paths, a trailing slash or fragment, the m and music hosts, and spaces around the
    /// link.
    /// </summary>
    [Theory]
    [InlineData("https://www.youtube.com/watch?v=cpxSample01")]
    [InlineData("http://youtube.com/watch?feature=share&v=cpxSample01&t=4")]
    [InlineData("https://m.youtube.com/shorts/cpxSample01")]
    [InlineData("https://music.youtube.com/watch?v=cpxSample01#x")]
    [InlineData("https://www.youtube.com/live/cpxSample01?si=abc")]
    [InlineData("https://www.youtube.com/embed/cpxSample01/")]
    [InlineData(" https://youtu.be/cpxSample01?t=10 ")]
    public void IdAcceptsTheLinkForms(string link) => Assert.Equal("cpxSample01", Ui.Call(null, "Id", link));

    /// <summary>
    /// Ids of 10 or 12 characters, playlists, other hosts, other schemes and a bare id are all
    /// refused, and the message ends with the line as given.
    /// </summary>
    [Theory]
    [InlineData("https://www.youtube.com/watch?v=cpxSample0")]
    [InlineData("https://www.youtube.com/watch?v=cpxSample012")]
    [InlineData("https://www.youtube.com/playlist?list=cpxSample01")]
    [InlineData("https://vimeo.com/watch?v=cpxSample01")]
    [InlineData("ftp://youtu.be/cpxSample01")]
    [InlineData("cpxSample01")]
    public void IdRejectsOtherLines(string line) =>
        Assert.Equal("不是有效的 YouTube 单条链接：" + line, Assert.Throws<Exception>(() => Ui.Call(null, "Id", line)).Message);

    [Fact]
    public void ArgsFollowTheModeAndSubtitleChoice()
    {
        // For example, mode 1 must give the "-1080" suffix and the selector
        // bv*[height<=1080]+ba/b[height<=1080]. Modes 4 and 5 give no suffix and no -f.
        string[] suffix = { "-720", "-1080", "-1440", "-2160", "", "" };
        for (int mode = 0; mode < 6; mode++)
        {
            string a = (string)Ui.Call(null, "Args", "cpxSample01", mode, 0, "/v");
            Assert.Contains(" --no-overwrites -P \"/v/.\" -o \"%(title).85s [%(id)s]" + suffix[mode] + ".%(ext)s\"", a);
            // The "--" before the URL ends yt-dlp's options, so the URL cannot be read as one.
            Assert.EndsWith(" -- https://www.youtube.com/watch?v=cpxSample01", a);
            Assert.DoesNotContain("--write-subs", a);
            if (mode < 4)
            {
                string h = "[height<=" + new[] { 720, 1080, 1440, 2160 }[mode] + "]";
                Assert.Contains(" -f \"bv*" + h + "+ba/b" + h + "\" --merge-output-format mp4", a);
            }
            else Assert.DoesNotContain(" -f ", a);
            Assert.Equal(mode == 4, a.Contains(" -x --audio-format mp3 --audio-quality 0"));
            Assert.Equal(mode == 5, a.Contains(" --skip-download"));
        }
        string[] langs = { "zh.*", "en", "zh.*,en" };
        // Subtitle options appear only when lang is above 0, with lang 1 to 3 mapped to zh.*, en,
        // and both.
        for (int lang = 1; lang < 4; lang++)
            Assert.Contains(" --write-subs --write-auto-subs --convert-subs srt --sub-langs \"" + langs[lang - 1] + "\" --", (string)Ui.Call(null, "Args", "cpxSample01", 5, lang, "/v"));
    }

    [Fact]
    public void PassesThatDoNotVerifyAreRefused()
    {
        string keyfile = Path.Combine(Ui.Dir, "pass.txt"), device = (string)Ui.Get(null, "device");
        // future is a time 30 days ahead, in ticks, and the signature is 256 zero bytes in base64.
        string future = DateTime.UtcNow.AddDays(30).Ticks.ToString(), signature = Convert.ToBase64String(new byte[256]);
        Directory.CreateDirectory(Ui.Dir);
        File.Delete(keyfile);
        Assert.Equal("", Ui.Call(null, "License"));
        // The six passes fail in turn on: another device, expiry a day ago, a zero signature, no
        // signature, non-numeric ticks, and a signature that is not base64.
        foreach (string pass in new[] {
            "0123456789abcdef0123." + future + "." + signature,
            device + "." + DateTime.UtcNow.AddDays(-1).Ticks + "." + signature,
            device + "." + future + "." + signature,
            device + "." + future,
            device + ".soon." + signature,
            device + "." + future + ".not base64!" })
        {
            Assert.Equal("", Ui.Call(null, "Verify", pass));
            File.WriteAllText(keyfile, pass);
            // The same pass written to pass.txt must also leave License empty.
            Assert.Equal("", Ui.Call(null, "License"));
        }
        File.Delete(keyfile);
    }
}
