using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

/// <summary>Download runs through the form, with the stand-ins from stubs/ as the helpers.</summary>
public class RunTests : IDisposable
{
    /// <summary>
    /// The folder name is unique for each test instance, and the folder is not created here. The
    /// bad-input test relies on that to show a refused run made nothing.
    /// </summary>
    readonly string folder = Path.Combine(Path.GetTempPath(), "cpx-run-" + Guid.NewGuid().ToString("N"));
    readonly Form f;

    public RunTests()
    {
        Directory.CreateDirectory(Ui.Dir);
        foreach (string name in new[] { "yt-dlp.exe", "deno.exe", "ffmpeg.exe", "ffprobe.exe" })
        {
            string to = Path.Combine(Ui.Dir, name);
            File.Delete(to);
            // yt-dlp.exe is copied from stubs/yt-dlp, and deno, ffmpeg and ffprobe are all copied
            // from stubs/helper.
            File.Copy(Path.Combine(Ui.Stubs, name == "yt-dlp.exe" ? "yt-dlp" : "helper"), to);
        }
        File.Copy(Path.Combine(Ui.Stubs, "catalogue.tsv"), Path.Combine(Ui.Dir, "catalogue.tsv"), true);
        File.Delete(Path.Combine(Ui.Dir, "pass.txt"));
        // With no pass and no account, every run is made as a free user.
        File.Delete(Path.Combine(Ui.Dir, "account.bin"));
        f = Ui.Open();
        Ui.Set(f, "path", folder);
    }
    public void Dispose() { Ui.Close(f); }

    void Start(string links, int mode = 0, int lang = 0)
    {
        Ui.Set(f, "input", links);
        // The ComboBox indices must be set on the form's thread. By the cases in StartTests,
        // format 0 to 3 means 720p to 2160p, 4 means mp3 and 5 means subtitles only, and sub 1 to
        // 3 means zh, en, and both.
        Ui.On(f, () => { ((ComboBox)Ui.Get(f, "format")).SelectedIndex = mode; ((ComboBox)Ui.Get(f, "sub")).SelectedIndex = lang; });
        Ui.Click(f, "开始下载");
    }

    [Fact]
    public void OneLinkAt720pLeavesTheVideoInTheFolder()
    {
        Start("https://youtu.be/cpxSample02");
        Assert.Contains("成功或已存在：1 / 1", Ui.Until(f, "log", "成功或已存在"));
        // Mode 0 adds the "-720" suffix, so one run leaves exactly one file with it.
        Assert.Equal(new[] { "城市夜景 timelapse [cpxSample02]-720.mp4" }, Directory.GetFiles(folder).Select(Path.GetFileName));
    }

    [Fact]
    public void AnUnknownVideoFailsAndIsNotCounted()
    {
        Start("https://youtu.be/cpxUnknown0");
        string log = Ui.Until(f, "log", "成功或已存在");
        Assert.Contains("ERROR: [youtube] cpxUnknown0", log);
        Assert.Contains("处理失败，请检查网络、视频权限及上方错误。", log);
        Assert.Contains("成功或已存在：0 / 1", log);
    }

    [Fact]
    public void AMissingSubtitleLanguageFailsTheItem()
    {
        // Mode 5 with sub 3 asks for zh and en. The test expects only the English file to be
        // written and the item to be counted as failed.
        Start("https://youtu.be/cpxSample02", 5, 3);
        string log = Ui.Until(f, "log", "成功或已存在");
        Assert.Contains("未找到部分所选字幕，请检查目录。", log);
        Assert.Contains("成功或已存在：0 / 1", log);
        Assert.Equal(new[] { "城市夜景 timelapse [cpxSample02].en.srt" }, Directory.GetFiles(folder).Select(Path.GetFileName));
    }

    [Fact]
    public void RunRefusesBadInputAndProWithoutAPass()
    {
        string pro = "请登录领取 3 天体验，或进入会员中心开通 Pro。";
        // A free user is refused more than one link and formats 2 and 3. Subtitles-only mode with
        // no language chosen is refused for every user.
        var cases = new[] {
            Tuple.Create("", 0, 0, "请填入 1 至 30 条链接"),
            Tuple.Create(string.Join("\n", Enumerable.Range(0, 31).Select(i => "https://youtu.be/cpx" + i.ToString("D8"))), 0, 0, "请填入 1 至 30 条链接"),
            Tuple.Create("https://youtu.be/cpxSample01\nhttps://example.com/x", 0, 0, "不是有效的 YouTube 单条链接：https://example.com/x"),
            Tuple.Create("https://youtu.be/cpxSample01\nhttps://youtu.be/cpxSample02", 0, 0, pro),
            Tuple.Create("https://youtu.be/cpxSample01", 2, 0, pro),
            Tuple.Create("https://youtu.be/cpxSample01", 3, 0, pro),
            Tuple.Create("https://youtu.be/cpxSample01", 5, 0, "请选择字幕语言") };
        foreach (var c in cases)
        {
            Start(c.Item1, c.Item2, c.Item3);
            Assert.Equal(c.Item4, Ui.Box(f));
        }
        Assert.False(Directory.Exists(folder));
        // A refused run must leave the start button enabled.
        Assert.True(Ui.On(f, () => ((Button)Ui.Get(f, "start")).Enabled));
    }

    /// <summary>Whether a yt-dlp stand-in, or a pause of one, is still running.</summary>
    static bool StandInRunning() => Directory.GetDirectories("/proc").Select(d => Path.Combine(d, "cmdline"))
        .Any(c => { try { string s = File.ReadAllText(c); return s.Contains("yt-dlp.exe") || s.Contains("sleep\00.3"); } catch (IOException) { return false; } });

    [Fact]
    public void StopEndsTheDownloadAndItsProcessTree()
    {
        Start("https://youtu.be/cpxSample01");
        // Waiting for 20% makes the stop come in the middle of a download.
        Ui.Until(f, "log", "[download] 20.0%");
        Ui.Click(f, "停止");
        Assert.DoesNotContain("成功或已存在", Ui.Until(f, "log", "已停止"));
        Assert.False(StandInRunning());
        Assert.Empty(Directory.GetFiles(folder));
    }

    [Fact]
    public void ClosingDuringARunIsRefusedUntilItStops()
    {
        Start("https://youtu.be/cpxSample01");
        Ui.Until(f, "log", "[download]");
        // No Stop click follows, so the test expects the refused close itself to end the run. A
        // second close then disposes the form.
        Ui.Close(f);
        Assert.False(f.IsDisposed, "closed during the run");
        Ui.Until(f, "log", "停止后请再次关闭");
        Ui.Until(f, "log", "已停止");
        Assert.False(StandInRunning(), "left running");
        Ui.Close(f);
        Assert.True(f.IsDisposed);
    }
}
