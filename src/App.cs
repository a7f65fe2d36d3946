/*
 * Runs a Windows Forms window that downloads single video links with yt-dlp into a chosen folder.
 * Before downloading, it installs yt-dlp, Deno and FFmpeg into a per-user folder and checks each
 * download against a stored SHA-256 hash. Run collects and validates video ids, then decides
 * whether batches and the two highest resolutions are allowed, using either a signed local pass
 * (License/Verify) or a paid account confirmed by Sync. It then calls Install and starts one
 * yt-dlp process per id on a worker thread. Worker code logs only through Say, which marshals onto
 * the UI thread, and stops when the volatile stop flag makes Check throw
 * OperationCanceledException. The member panel shares the token field with Api and Sync, and the
 * token is saved encrypted for the current user and restored when the form is shown.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Cunpianxia
{
    class App : Form
    {
        /// <summary>
        /// Per-user folder holding the helper executables, partial downloads, the pass file and the
        /// saved session; Main creates it before the form opens.
        /// </summary>
        static readonly string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Cunpianxia", "1.0");
        static readonly string keyfile = Path.Combine(dir, "pass.txt");
        /// <summary>
        /// Machine-bound id: the first 20 hex characters of the SHA-256 of the machine name joined
        /// to the current user's SID. A pass verifies only when its first segment equals this.
        /// </summary>
        static readonly string device = Hash(Encoding.UTF8.GetBytes(Environment.MachineName + ":" + (Environment.OSVersion.Platform == PlatformID.Win32NT ? System.Security.Principal.WindowsIdentity.GetCurrent().User.Value : Environment.UserName))).Substring(0, 20);
        /// <summary>
        /// The three arrays are parallel by index: component i is fetched from urls[i], must hash
        /// to hashes[i] and yields the executables in files[i]. Index 0 is a bare executable; the
        /// others are zip archives.
        /// </summary>
        static readonly string[] urls = { "https://github.com/yt-dlp/yt-dlp/releases/download/2026.12.12/yt-dlp.exe", "https://github.com/denoland/deno/releases/download/v2.9.9/deno-x86_64-pc-windows-msvc.zip", "https://www.gyan.dev/ffmpeg/builds/packages/ffmpeg-9.1-essentials_build.zip" };
        static readonly string[] hashes = { "4ECF269CF8D492DF9A1E5C8B52658A2B531BB18CB7739045229707FA3D8C76B6", "EFDEB5D780FABA02B4AF2DDDAAAE6B360C188F97F0E43774DF56E0240B7AEADE", "B9BBBB3ACECE000CBEEC994F856649354E52C773807841E78908374B24D658FD" };
        static readonly string[][] files = { new[] { "yt-dlp.exe" }, new[] { "deno.exe" }, new[] { "ffmpeg.exe", "ffprobe.exe" } };
        /// <summary>
        /// Base address of the members service, from the appSettings key MembersUrl in App.config.
        /// </summary>
        static readonly string members = System.Configuration.ConfigurationManager.AppSettings["MembersUrl"] ?? "https://members.example/";

        /// <summary>
        /// Uppercase hex with no separators, e.g. bytes 0x0A, 0xFF give 0AFF, the same case as the
        /// stored hashes it is compared with.
        /// </summary>
        static string Hex(byte[] b) => BitConverter.ToString(b).Replace("-", "");
        static string Hash(byte[] b) { using (SHA256 h = SHA256.Create()) return Hex(h.ComputeHash(b)); }
        /// <summary>
        /// Accepts a pass of the form device.ticks.signature. The device must match this machine,
        /// and ticks is a UTC DateTime.Ticks expiry that must still lie in the future. The
        /// signature is a Base64 RSA SHA-256 signature over device.ticks, checked with the public
        /// key in the embedded resource public.xml. It returns the local expiry as yyyy-MM-dd
        /// HH:mm, or an empty string on any mismatch or exception, so callers read empty as no
        /// pass.
        /// </summary>
        static string Verify(string token)
        {
            try
            {
                string[] part = token.Trim().Split('.');
                if (part.Length != 3 || part[0] != device || long.Parse(part[1]) <= DateTime.UtcNow.Ticks) return "";
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                {
                    // Keeps the imported public key out of the system key container.
                    rsa.PersistKeyInCsp = false;
                    using (StreamReader key = new StreamReader(typeof(App).Assembly.GetManifestResourceStream("public.xml"))) rsa.FromXmlString(key.ReadToEnd());
                    if (rsa.VerifyData(Encoding.UTF8.GetBytes(part[0] + "." + part[1]), "SHA256", Convert.FromBase64String(part[2])))
                        return new DateTime(long.Parse(part[1]), DateTimeKind.Utc).ToLocalTime().ToString("yyyy-MM-dd HH:mm");
                }
            }
            catch { }
            return "";
        }
        /// <summary>
        /// Re-reads and re-verifies the file on every call, so an expiry is noticed at the next
        /// check without a restart.
        /// </summary>
        static string License() => File.Exists(keyfile) ? Verify(File.ReadAllText(keyfile)) : "";
        readonly TextBox input, log, path;
        readonly ComboBox format, sub;
        readonly Button start;
        readonly Label badge;
        /// <summary>
        /// Set by the Stop button on the UI thread and read by the worker; volatile makes each read
        /// see the latest write.
        /// </summary>
        volatile bool stop;

        static string Bin(string f) => Path.Combine(dir, f);
        /// <summary>
        /// Positions a control absolutely, sets its text, adds it to the form and returns it typed,
        /// so callers can keep the reference or attach a handler inline.
        /// </summary>
        T Add<T>(T x, int a, int b, int w, int h, string s) where T : Control { x.SetBounds(a, b, w, h); x.Text = s; Controls.Add(x); return x; }
        /// <summary>
        /// Every dropdown sits at the same height and starts on its first item.
        /// </summary>
        ComboBox PickMenu(int x, int w, string[] items) { ComboBox c = Add(new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }, x, 210, w, 32, ""); c.Items.AddRange(items); c.SelectedIndex = 0; return c; }
        /// <summary>
        /// Member session token; empty means logged out.
        /// </summary>
        string token = "";

        App()
        {
            Text = "存片侠  /  2.0"; Font = new Font("Microsoft YaHei UI", 10); BackColor = Color.White; ClientSize = new Size(740, 612); FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false; StartPosition = FormStartPosition.CenterScreen;
            Add(new Label { Font = new Font(Font.FontFamily, 17, FontStyle.Bold) }, 24, 14, 255, 40, "存片侠   /   本地下载");
            badge = Add(new Label(), 365, 24, 350, 26, "");
            Add(new Label(), 24, 64, 680, 24, "YouTube 链接 · 每行一个，限本人或已获授权的视频");
            input = Add(new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical }, 24, 91, 692, 104, "");
            format = PickMenu(24, 165, new[] { "视频 · 720p", "视频 · 1080p", "视频 · 2K / 1440p", "视频 · 4K / 2160p", "音频 · MP3", "仅字幕" });
            sub = PickMenu(200, 145, new[] { "不下载字幕", "中文字幕", "英文字幕", "中文 + 英文" });
            start = Add(new Button { BackColor = Color.DarkSlateBlue, ForeColor = Color.White, FlatStyle = FlatStyle.Flat }, 360, 205, 148, 38, "开始下载");
            start.Click += Run;
            // Only raises the flag; the worker acts on it at its next Check or within one 300 ms
            // wait.
            Add(new Button(), 518, 205, 87, 38, "停止").Click += (s, e) => stop = true;
            Add(new Button(), 615, 205, 101, 38, "打开目录").Click += (s, e) => {
                try { Directory.CreateDirectory(path.Text); Process.Start("explorer.exe", Q(path.Text)); }
                catch (Exception x) { MessageBox.Show(x.Message); }
            };
            // Read-only, so only the folder dialog changes the destination.
            path = Add(new TextBox { ReadOnly = true }, 24, 258, 575, 30, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "存片侠"));
            Add(new Button(), 608, 255, 108, 34, "更换目录").Click += (s, e) => {
                using (FolderBrowserDialog d = new FolderBrowserDialog()) if (d.ShowDialog() == DialogResult.OK) path.Text = d.SelectedPath;
            };
            log = Add(new TextBox { ReadOnly = true, Multiline = true, ScrollBars = ScrollBars.Vertical, BackColor = Color.FromArgb(244, 247, 250) }, 24, 304, 692, 162, "首次下载需联网安装 yt-dlp、Deno 和 FFmpeg。视频按所选上限匹配可用清晰度。");
            Add(new Label(), 24, 485, 695, 25, "免费：单条 720p、1080p、MP3、字幕    /    Pro：2K、4K、批量最多 30 条");
            // Creates the member controls that Api, Sync and ResetUser use; they are null until
            // this runs.
            MemberUI();
            RefreshBadge();
        }
        void RefreshBadge()
        {
            string exp = License();
            badge.Text = exp == "" ? "免费版" : "Pro · 有效至 " + exp;
        }
        void Say(string t)
        {
            // Worker threads can still log after the window is gone, and BeginInvoke needs a live
            // window handle.
            if (IsDisposed || !IsHandleCreated) return;
            // Runs on the UI thread; the log is cleared once it passes 24000 characters so long
            // runs stay bounded.
            BeginInvoke(new Action(delegate { if (log.TextLength > 24000) log.Clear(); log.AppendText(Environment.NewLine + t); }));
        }
        void Check() { if (stop) throw new OperationCanceledException(); }
        /// <summary>
        /// A component is skipped when all its files exist. Otherwise it downloads to i.partdl,
        /// asking only for the missing bytes when a shorter partial file is present. The result
        /// must reach the expected length and match its stored hash before it is installed. A hash
        /// mismatch deletes the file, so the next run starts over.
        /// </summary>
        void Install()
        {
            for (int i = 0; i < files.Length; i++)
            {
                Check();
                if (files[i].All(f => File.Exists(Bin(f)))) continue;
                Say("准备组件 " + (i + 1) + "/" + files.Length + "：" + files[i][0]);
                // Expected byte length per component, used both to judge completeness and as the
                // divisor for progress percentages.
                long size = new[] { 23676803, 44360302, 119467219 }[i];
                string part = Bin(i + ".partdl");
                long done = File.Exists(part) ? new FileInfo(part).Length : 0;
                if (done < size)
                {
                    HttpWebRequest web = (HttpWebRequest)WebRequest.Create(urls[i]);
                    web.Timeout = 30000; web.ReadWriteTimeout = 30000;
                    // E.g. 5000 bytes already on disk requests the range starting at byte 5000.
                    if (done > 0) web.AddRange(done);
                    using (HttpWebResponse res = (HttpWebResponse)web.GetResponse())
                    {
                        // Any reply other than 206 carries the whole file, so appending would
                        // corrupt it; zeroing done makes the open below truncate instead.
                        if (res.StatusCode != HttpStatusCode.PartialContent) done = 0;
                        using (Stream net = res.GetResponseStream())
                        using (FileStream to = File.Open(part, done == 0 ? FileMode.Create : FileMode.Append, FileAccess.Write))
                        {
                            byte[] buf = new byte[64 * 1024];
                            long reported = -1;
                            for (int n; (n = net.Read(buf, 0, buf.Length)) > 0;)
                            {
                                Check(); to.Write(buf, 0, n);
                                // Counts resumed bytes too, e.g. 500 of 1000 gives 50; logging
                                // only when the integer changes gives about one line per percent.
                                long p = to.Length * 100 / size;
                                if (p != reported) { Say("组件下载 " + p + "%"); reported = p; }
                            }
                        }
                    }
                }
                Check();
                // A stream that ended early leaves the partial file in place, so the next start
                // resumes from it.
                if (new FileInfo(part).Length < size) throw new Exception("连接中断，重新开始可续传。");
                string got;
                using (SHA256 h = SHA256.Create()) using (FileStream f = File.OpenRead(part)) got = Hex(h.ComputeHash(f));
                if (got != hashes[i]) { File.Delete(part); throw new Exception("组件校验失败，已阻止安装"); }
                if (i == 0) File.Move(part, Bin(files[i][0]));
                else
                {
                    using (ZipArchive zip = ZipFile.OpenRead(part)) foreach (string name in files[i])
                    {
                        string dest = Bin(name);
                        // Extracting under a .part name and then moving means an interrupted
                        // extract never leaves a truncated executable that the existence checks
                        // would accept. Single throws unless exactly one entry has that file name.
                        if (File.Exists(dest)) continue;
                        zip.Entries.Single(x => x.Name == name).ExtractToFile(dest + ".part", true);
                        File.Move(dest + ".part", dest);
                    }
                    File.Delete(part);
                }
            }
        }
        /// <summary>
        /// Wraps a path in double quotes for a command line. Trailing backslashes are trimmed
        /// because one before the closing quote would escape it, e.g. C:\Videos\ becomes
        /// "C:\Videos".
        /// </summary>
        static string Q(string s) { return "\"" + s.TrimEnd('\\') + "\""; }
        static string Id(string raw)
        {
            Match m = Regex.Match(raw.Trim(), "^https?://(?:(?:www\\.|m\\.|music\\.)?youtube\\.com/(?:watch\\?(?:[^#\\s]*&)?v=|shorts/|live/|embed/)|youtu\\.be/)([A-Za-z0-9_-]{11})(?:[?&#/]\\S*)?$", RegexOptions.IgnoreCase);
            if (!m.Success) throw new Exception("不是有效的 YouTube 单条链接：" + raw);
            return m.Groups[1].Value;
        }
        /// <summary>
        /// mode is the format index: 0 to 3 cap the height at 720, 1080, 1440 or 2160 and add that
        /// number as a file-name suffix, 4 extracts MP3, and 5 fetches subtitles only. lang 1 to 3
        /// choose Chinese, English or both. The URL follows -- so it can't be read as an option.
        /// </summary>
        static string Args(string id, int mode, int lang, string folder)
        {
            // Joining "." to the folder keeps Q from stripping a meaningful trailing backslash.
            // Names carry [id], which Run's subtitle check searches for, and --no-overwrites
            // leaves existing files alone.
            string a = "--ignore-config --no-playlist --no-remote-components --js-runtimes " + Q("deno:" + Bin("deno.exe")) + " --ffmpeg-location " + Q(dir) + " --windows-filenames --newline --progress-delta 1 --encoding utf-8 --no-overwrites -P " + Q(Path.Combine(folder, ".")) + " -o " + Q("%(title).85s [%(id)s]" + new[] { "-720", "-1080", "-1440", "-2160", "", "" }[mode] + ".%(ext)s");
            // For mode 1 this yields bv*[height<=1080]+ba/b[height<=1080]: best video within the
            // cap plus best audio, else the best single file within the cap.
            if (mode < 4) { string h = "[height<=" + new[] { 720, 1080, 1440, 2160 }[mode] + "]"; a += " -f " + Q("bv*" + h + "+ba/b" + h) + " --merge-output-format mp4 --remux-video mp4"; }
            else a += mode == 4 ? " -x --audio-format mp3 --audio-quality 0" : " --skip-download";
            // zh.* matches any Chinese variant; slot 0 is never read because lang 0 skips this
            // line.
            if (lang != 0) a += " --write-subs --write-auto-subs --convert-subs srt --sub-langs " + Q(new[] { "", "zh.*", "en", "zh.*,en" }[lang]);
            return a + " -- https://www.youtube.com/watch?v=" + id;
        }
        async void Run(object sender, EventArgs e)
        {
            try
            {
                stop = false;
                // Blank lines are dropped, and any unparsable line aborts the whole run. Duplicate
                // ids collapse, so two link forms of one video give one download.
                string[] ids = input.Lines.Where(x => !string.IsNullOrWhiteSpace(x)).Select(Id).Distinct().ToArray();
                int mode = format.SelectedIndex, lang = sub.SelectedIndex;
                string folder = path.Text;
                if (ids.Length < 1 || ids.Length > 30) throw new Exception("请填入 1 至 30 条链接");
                // Batches and modes 2 and 3 need Pro: a valid pass suffices, otherwise Sync must
                // confirm a paid account. The button is disabled first so it can't be clicked
                // again during the await.
                if (ids.Length > 1 || mode == 2 || mode == 3)
                {
                    start.Enabled = false;
                    if (License() == "" && !await Sync()) throw new Exception("请登录领取 3 天体验，或进入会员中心开通 Pro。");
                }
                // Subtitles-only with no language would download nothing.
                if (mode == 5 && lang == 0) throw new Exception("请选择字幕语言");
                start.Enabled = false;
                log.Clear(); Directory.CreateDirectory(folder);
                // Exceptions thrown on the pool thread resurface at this await and reach the catch
                // blocks below.
                await Task.Run(delegate
                {
                    Install();
                    int ok = 0;
                    foreach (string id in ids)
                    {
                        Check();
                        Say("正在处理 " + id);
                        using (Process p = new Process())
                        {
                            p.StartInfo = new ProcessStartInfo(Bin("yt-dlp.exe"), Args(id, mode, lang, folder)) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8, WorkingDirectory = dir };
                            DataReceivedEventHandler on = delegate(object o, DataReceivedEventArgs a) { if (a.Data != null) Say(a.Data); };
                            p.OutputDataReceived += on; p.ErrorDataReceived += on;
                            p.Start(); p.BeginOutputReadLine(); p.BeginErrorReadLine();
                            // Polls every 300 ms so Stop is honoured mid-download. taskkill /T /F
                            // ends yt-dlp and its child processes, then Check ends the whole
                            // batch.
                            while (!p.WaitForExit(300)) if (stop) { using (Process k = Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "taskkill.exe"), "/PID " + p.Id + " /T /F") { UseShellExecute = false, CreateNoWindow = true })) k.WaitForExit(); Check(); }
                            // The parameterless WaitForExit also waits for the redirected output
                            // to drain, so the final lines are logged before the exit code is
                            // read.
                            p.WaitForExit(); Check();
                            // A failed item is logged and skipped; the remaining ids still run.
                            if (p.ExitCode != 0) { Say("处理失败，请检查网络、视频权限及上方错误。"); continue; }
                            if (lang > 0)
                            {
                                // Only .srt files containing [id] count. Chinese (lang 1 or 3)
                                // needs one containing .zh, and English (lang 2 or 3) one
                                // containing .en., e.g. lang 3 with only an .en.srt fails.
                                string[] subtitles = Directory.GetFiles(folder, "*.srt").Where(f => f.Contains("[" + id + "]")).ToArray();
                                if (!((lang == 2 || subtitles.Any(f => f.Contains(".zh"))) && (lang == 1 || subtitles.Any(f => f.Contains(".en.")))))
                                { Say("未找到部分所选字幕，请检查目录。"); continue; }
                            }
                            ok++;
                        }
                    }
                    Say("成功或已存在：" + ok + " / " + ids.Length + "，其余请查看日志。");
                });
            }
            catch (OperationCanceledException) { Say("已停止"); }
            catch (Exception x) { MessageBox.Show(x.GetBaseException().Message, "存片侠"); }
            finally { start.Enabled = true; }
        }
        /// <summary>
        /// While a run is active the button is disabled, so closing requests a stop and cancels; a
        /// second close works once the finally block re-enables the button.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e) { if (!start.Enabled) { stop = true; e.Cancel = true; Say("停止后请再次关闭"); } base.OnFormClosing(e); }
        [STAThread]
        static void Main()
        {
            // Sets TLS 1.2 as the protocol for the HTTPS downloads and member requests.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // A named mutex in the Local namespace allows one instance per session; a second
            // launch returns immediately.
            bool created; using (new Mutex(true, @"Local\Cunpianxia1", out created)) { if (!created) return; Directory.CreateDirectory(dir); Application.EnableVisualStyles(); Application.Run(new App()); }
        }
        /// <summary>
        /// Posts the token, plus email and pin for send and login, as a form body and returns the
        /// reply text. An HTML reply is reported as the service being unavailable. On an HTTP
        /// error, 401 logs the user out, and the body becomes the message unless it exceeds 100
        /// characters; no response at all means a network problem.
        /// </summary>
        async Task<string> Api(string op)
        {
            using (var c = new WebClient())
            {
                c.Encoding = Encoding.UTF8;
                c.Headers["X-CPX"] = "2";
                c.Headers["Content-Type"] = "application/x-www-form-urlencoded";
                try
                {
                    string body = "token=" + Uri.EscapeDataString(token);
                    if (op == "send" || op == "login") body += "&email=" + Uri.EscapeDataString(email.Text.Trim()) + "&pin=" + Uri.EscapeDataString(pin.Text.Trim());
                    string response = await c.UploadStringTaskAsync(new Uri(members + "api/" + op), body);
                    if (response.StartsWith("<")) throw new Exception("请稍后再试，会员服务尚未上线");
                    return response;
                }
                catch (WebException ex)
                {
                    HttpWebResponse res = ex.Response as HttpWebResponse;
                    if (res == null) throw new Exception("请检查网络连接。");
                    if (res.StatusCode == HttpStatusCode.Unauthorized) ResetUser();
                    using (StreamReader r = new StreamReader(res.GetResponseStream())) { string msg = r.ReadToEnd(); throw new Exception(msg.Length > 100 ? "会员服务暂不可用" : msg); }
                }
            }
        }
        /// <summary>
        /// Token file, encrypted with DPAPI for the current user.
        /// </summary>
        static readonly string session = Bin("account.bin");
        TextBox email, pin;
        Button login, send;
        /// <summary>
        /// Lets Do run only one member action at a time.
        /// </summary>
        bool busy;

        /// <summary>
        /// Returns the panel to the logged-out state and recomputes the badge from the local pass
        /// alone.
        /// </summary>
        void ResetUser()
        {
            token = ""; File.Delete(session); email.ReadOnly = false; send.Visible = pin.Visible = true; login.Text = "登录 / 注册"; email.Clear(); RefreshBadge();
        }
        /// <summary>
        /// Expects six |-separated fields: the email, the plan, and an expiry in Unix milliseconds.
        /// It returns true only for a paid plan; a free plan falls back to the local-pass badge. A
        /// reply with a different field count throws.
        /// </summary>
        async Task<bool> Sync()
        {
            if (token == "") return false;
            string[] p = (await Api("me")).Split('|');
            if (p.Length != 6) throw new Exception("请稍后刷新账户");
            email.Text = p[0]; email.ReadOnly = true; login.Text = "退出登录"; pin.Visible = send.Visible = false;
            if (p[1] == "免费") { RefreshBadge(); return false; }
            badge.Text = "Pro " + p[1] + " · 至 " + new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(long.Parse(p[2])).ToLocalTime().ToString("yyyy-MM-dd HH:mm");
            return true;
        }
        /// <summary>
        /// Ignores clicks while an action runs and disables login and send meanwhile; any exception
        /// ends up in a message box instead of escaping the async void.
        /// </summary>
        async void Do(Func<Task> action)
        {
            if (busy) return; busy = true; login.Enabled = send.Enabled = false;
            try { await action(); } catch (Exception x) { MessageBox.Show(x.Message, "存片侠"); }
            finally { busy = false; login.Enabled = send.Enabled = true; }
        }
        void MemberUI()
        {
            Add(new Label(), 24, 514, 680, 30, "首次登录送 3 天 Pro。输入邮箱，点击发送，再填入邮件中的 6 位验证码。");
            email = Add(new TextBox(), 24, 556, 210, 30, "");
            send = Add(new Button(), 240, 551, 112, 36, "发送验证码");
            pin = Add(new TextBox { MaxLength = 6 }, 358, 556, 74, 30, "");
            login = Add(new Button(), 438, 551, 105, 36, "登录 / 注册");
            Add(new Button(), 549, 551, 83, 36, "刷新").Click += (s, e) => Do(async () => { if (token == "") throw new Exception("请先登录"); await Sync(); });
            Add(new Button(), 638, 551, 83, 36, "会员中心").Click += (s, e) => Process.Start(members + "account");
            send.Click += (s, e) => Do(async () => { MessageBox.Show(await Api("send")); pin.Focus(); });
            login.Click += (s, e) => Do(async () => {
                // ResetUser runs even if the logout request fails, so local state is cleared
                // either way; the error still reaches Do.
                if (token != "") { try { await Api("logout"); } finally { ResetUser(); } return; }
                // A token must be exactly 64 lowercase hex characters before it is saved.
                string r = await Api("login"); if (!Regex.IsMatch(r, "^[a-f0-9]{64}$")) throw new Exception("登录失败");
                File.WriteAllBytes(session, ProtectedData.Protect(Encoding.UTF8.GetBytes(r), null, DataProtectionScope.CurrentUser));
                token = r; pin.Clear(); await Sync();
            });
            // Restores the saved token on first show: a file that can't be decrypted logs the user
            // out, otherwise Sync refreshes the account and badge.
            Shown += (s, e) => Do(async () => {
                if (!File.Exists(session)) return;
                try { token = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(session), null, DataProtectionScope.CurrentUser)); }
                catch (CryptographicException) { ResetUser(); return; }
                login.Text = "退出登录"; await Sync();
            });
        }
    }
}
