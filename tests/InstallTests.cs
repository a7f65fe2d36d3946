/*
 * Tests the program's Install step against a loopback HTTP server that serves a generated byte
 * array as component 0. The constructor points urls[0] at that server and sets hashes[0] to the
 * Hash of the array. Dispose copies the saved entries back and deletes the .partdl and yt-dlp.exe
 * files that any test may leave behind.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

public class InstallTests : IDisposable
{
    // Install's length table fixes how long component 0 must be.
    static readonly byte[] data = Enumerable.Range(0, 23676803).Select(i => (byte)(i * 7 % 251)).ToArray();
    /// <summary>
    /// These are the program's own static arrays, not copies, so assigning urls[0] or hashes[0]
    /// changes what Install uses until Dispose copies savedUrls and savedHashes back.
    /// </summary>
    readonly string[] urls = (string[])Ui.Get(null, "urls"), hashes = (string[])Ui.Get(null, "hashes");
    readonly string[] savedUrls, savedHashes;
    readonly string part = Path.Combine(Ui.Dir, "0.partdl"), exe = Path.Combine(Ui.Dir, "yt-dlp.exe");
    readonly string prefix = "http://localhost:" + Ui.FreePort() + "/";

    public InstallTests()
    {
        savedUrls = (string[])urls.Clone(); savedHashes = (string[])hashes.Clone();
        Directory.CreateDirectory(Ui.Dir);
        // Empty files stand for the other three components, so the tests expect Install to skip
        // them and fetch only component 0.
        foreach (string f in new[] { "deno.exe", "ffmpeg.exe", "ffprobe.exe" }) File.WriteAllText(Path.Combine(Ui.Dir, f), "");
        File.Delete(part); File.Delete(exe);
        urls[0] = prefix + "yt-dlp.exe";
        hashes[0] = (string)Ui.Call(null, "Hash", data);
    }
    public void Dispose()
    {
        savedUrls.CopyTo(urls, 0); savedHashes.CopyTo(hashes, 0);
        File.Delete(part); File.Delete(exe);
    }

    /// <summary>Serves data from the requested offset, answering 206 to a Range request.</summary>
    System.Net.HttpListener Serve(Action<string> range = null, int cut = 0) => Ui.Serve(prefix, c =>
    {
        string r = c.Request.Headers["Range"];
        range?.Invoke(r);
        // A header of "bytes=5000-" gives Substring(6) = "5000-", which trims to 5000; with no
        // header the body starts at 0.
        int from = r == null ? 0 : int.Parse(r.Substring(6).TrimEnd('-'));
        if (r != null) c.Response.StatusCode = 206;
        // cut shortens both the declared length and the body, so the client sees a clean close
        // after data.Length - from - cut bytes instead of a reset.
        c.Response.ContentLength64 = data.Length - from - cut;
        c.Response.OutputStream.Write(data, from, data.Length - from - cut);
    });

    [Fact]
    public void InstallSkipsComponentsWhoseFilesExist()
    {
        File.WriteAllText(exe, "");
        // Nothing listens on this URL, so the test fails if Install tries to fetch a component
        // whose file already exists.
        urls[0] = "http://localhost:" + Ui.FreePort() + "/nothing-listens-here";
        Ui.Call(Ui.New(), "Install");
        Assert.False(File.Exists(part));
    }

    [Fact]
    public void InstallDownloadsChecksAndInstalls()
    {
        using (Serve()) Ui.Call(Ui.New(), "Install");
        Assert.Equal(data, File.ReadAllBytes(exe));
        Assert.False(File.Exists(part));
    }

    [Fact]
    public void InstallResumesAPartialFile()
    {
        // A 5000-byte partial file must make Install ask for the rest with a Range request and
        // then join the two parts into the whole file.
        File.WriteAllBytes(part, data.Take(5000).ToArray());
        string asked = null;
        using (Serve(r => asked = r)) Ui.Call(Ui.New(), "Install");
        Assert.Equal("bytes=5000-", asked);
        Assert.Equal(data, File.ReadAllBytes(exe));
    }

    [Fact]
    public void InstallKeepsAShortStreamForLater()
    {
        using (Serve(cut: 1000))
            Assert.Equal("连接中断，重新开始可续传。", Assert.Throws<Exception>(() => Ui.Call(Ui.New(), "Install")).Message);
        // With cut 1000, the 23675803 bytes that did arrive stay in the part file for a later
        // resume, and no exe is made.
        Assert.Equal(data.Length - 1000, new FileInfo(part).Length);
        Assert.False(File.Exists(exe));
    }

    [Fact]
    public void InstallRefusesAHashMismatch()
    {
        // Sixty-four zeros cannot match the hash of the data, so the test expects both the part
        // file and the exe to be gone.
        hashes[0] = new string('0', 64);
        using (Serve())
            Assert.Equal("组件校验失败，已阻止安装", Assert.Throws<Exception>(() => Ui.Call(Ui.New(), "Install")).Message);
        Assert.False(File.Exists(part));
        Assert.False(File.Exists(exe));
    }
}
