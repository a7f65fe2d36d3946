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
    public static readonly Type App = Type.GetType("Cunpianxia.App, Cunpianxia", true);
    const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
    public static readonly string Dir = (string)Get(null, "dir");
    public static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
    /// <summary>The members address that tests/App.config gives the program.</summary>
    public const string Members = "http://localhost:18765/";

    public static object Get(object o, string name) => App.GetField(name, All).GetValue(o);
    public static object Call(object o, string name, params object[] a)
    {
        try { return App.GetMethod(name, All).Invoke(o, a); }
        catch (TargetInvocationException x) { throw x.InnerException; }
    }
    public static Form New() => (Form)Activator.CreateInstance(App, true);

    /// <summary>Runs a new form on its own STA thread and returns it once it has been shown.</summary>
    public static Form Open()
    {
        Form f = null;
        var shown = new ManualResetEventSlim();
        var t = new Thread(() => { f = New(); f.Shown += (s, e) => shown.Set(); Application.Run(f); }) { IsBackground = true };
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        Assert.True(shown.Wait(30000), "the form was not shown");
        return f;
    }
    public static T On<T>(Form f, Func<T> a) => (T)f.Invoke(a);
    public static void On(Form f, Action a) => f.Invoke(a);
    public static string Text(Form f, string field) => On(f, () => ((Control)Get(f, field)).Text);
    public static void Set(Form f, string field, string text) => On(f, () => { ((Control)Get(f, field)).Text = text; });
    public static void Click(Form f, string button) => On(f, () => f.Controls.OfType<Button>().First(b => b.Text == button).PerformClick());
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
