// Reaches the program's private members by reflection, runs its form on a UI thread of its own,
// and serves loopback HTTP for the tests.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Ui
{
    static readonly Control host = Host();
    public static readonly Type App = Type.GetType("Cunpianxia.App, Cunpianxia", true);
    const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
    public static readonly string Dir = (string)Get(null, "dir");
    public static readonly string Stubs = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(Ui).Assembly.Location), "../../../../stubs"));
    /// <summary>
    /// The members address the tests give the program in place of its MembersUrl setting: the
    /// runner keeps the tests in its own domain, so the tests' config file is not read.
    /// </summary>
    public const string Members = "http://localhost:18765/";
    static Ui() => App.GetField("members", All).SetValue(null, Members);

    public static object Get(object o, string name) => App.GetField(name, All).GetValue(o);
    public static object Call(object o, string name, params object[] a)
    {
        try { return App.GetMethod(name, All).Invoke(o, a); }
        catch (TargetInvocationException x) { throw x.InnerException; }
    }
    public static Form New() => (Form)Activator.CreateInstance(App, true);

    /// <summary>
    /// Shows a new form on the one UI thread that all tests share: Mono posts every await's
    /// continuation to the thread that first made a WindowsFormsSynchronizationContext.
    /// </summary>
    public static Form Open()
    {
        var shown = new ManualResetEventSlim();
        Form f = (Form)host.Invoke(new Func<Form>(() => { Form x = New(); x.Shown += (s, e) => shown.Set(); x.Show(); return x; }));
        Assert.True(shown.Wait(30000), "the form was not shown");
        return f;
    }
    static Control Host()
    {
        Control c = null;
        var ready = new ManualResetEventSlim();
        var t = new Thread(() => { new WindowsFormsSynchronizationContext(); c = new Control(); c.CreateControl(); ready.Set(); Application.Run(); }) { IsBackground = true };
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        ready.Wait();
        return c;
    }
    public static T On<T>(Form f, Func<T> a) => (T)f.Invoke(a);
    public static void On(Form f, Action a) => f.Invoke(a);
    public static string Text(Form f, string field) => On(f, () => ((Control)Get(f, field)).Text);
    public static void Set(Form f, string field, string text) => On(f, () => { ((Control)Get(f, field)).Text = text; });
    /// <summary>
    /// Waits until the button is enabled, as an action that ended in a message box enables it
    /// again only after the box has closed, then posts the click, so that a message box it opens
    /// doesn't block the test.
    /// </summary>
    public static void Click(Form f, string button)
    {
        Func<Button> b = () => f.Controls.OfType<Button>().First(x => x.Text == button);
        for (var end = DateTime.Now.AddSeconds(30); DateTime.Now < end && !On(f, () => b().Enabled); Thread.Sleep(100)) { }
        f.BeginInvoke(new Action(() => b().PerformClick()));
    }
    public static void Close(Form f) { if (!f.IsDisposed) On(f, () => f.Close()); }

    /// <summary>Waits until the field's text contains part, and returns that text.</summary>
    public static string Until(Form f, string field, string part, int ms = 30000)
    {
        string text = "";
        for (var end = DateTime.Now.AddMilliseconds(ms); DateTime.Now < end; Thread.Sleep(100))
            if ((text = Text(f, field)).Contains(part)) return text;
        throw new Exception("no '" + part + "' in " + field + ": " + text);
    }

    /// <summary>Waits for the message box the form shows, closes it and returns its text.</summary>
    public static string Box(Form f, int ms = 30000)
    {
        for (var end = DateTime.Now.AddMilliseconds(ms); DateTime.Now < end; Thread.Sleep(100))
        {
            string text = On(f, () =>
            {
                Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.GetType().Name == "MessageBoxForm");
                if (box == null) return null;
                box.Close();
                return (string)box.GetType().GetField("msgbox_text", All).GetValue(box);
            });
            if (text != null) return text;
        }
        throw new Exception("no message box");
    }

    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>Answers every request at prefix with handle until the listener is closed.</summary>
    public static HttpListener Serve(string prefix, Action<HttpListenerContext> handle)
    {
        var l = new HttpListener();
        l.Prefixes.Add(prefix);
        l.Start();
        new Thread(() =>
        {
            try { while (true) { var c = l.GetContext(); try { handle(c); c.Response.Close(); } catch (Exception) { c.Response.Abort(); } } }
            catch (Exception) { }
        }) { IsBackground = true }.Start();
        return l;
    }
}
