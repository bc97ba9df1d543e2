// A stand-in for the outside music services (NetEase, QQ Music, KuGou, LRCLIB): one small HTTP server
// on 127.0.0.1 that answers under /<host>/<path>?<query> for the real hosts the clients name, from the
// catalogue in data/ and each request. The plugin's Http sends requests here when MUSIC_SERVER is set.
//
//   dotnet run --project stubs/Services -- 5151        (or Server.Start(port) in-process; 0 picks a free port)
//
// Registration: each service file fills Server.Hosts from a [ModuleInitializer], for example
//   [ModuleInitializer] internal static void Register() { Server.Hosts["m.kugou.com"] = Handle; Server.Files("webfs.kugou.com"); }
// so a new service file needs no line anywhere else. Server.Files(host) serves the data/ files (MP3, PNG)
// by their last path segment under that host. A listener of its own (lx-music's status stream on
// 127.0.0.1:23330) goes into Server.Others: started with the server, disposed with it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;

public sealed class Req
{
    public string Method, Host, Path, Body = "";
    public Dictionary<string, string> Query = new Dictionary<string, string>();
    public Dictionary<string, string> Cookies = new Dictionary<string, string>();
    public HttpListenerRequest Raw;

    public string Q(string name) { string v; return Query.TryGetValue(name, out v) ? v : ""; }
    public string Cookie(string name) { string v; return Cookies.TryGetValue(name, out v) ? v : ""; }
}

public sealed class Reply
{
    public int Status = 200;
    public string Type = "application/json; charset=utf-8";
    public byte[] Body = new byte[0];
    public List<string> SetCookies = new List<string>();
    public string Location;

    static readonly JsonSerializerOptions Options = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public static Reply Json(object o, int status = 200)
    {
        return new Reply { Status = status, Body = JsonSerializer.SerializeToUtf8Bytes(o, Options) };
    }

    public static Reply NotFound(string what) { return Json(new { error = "not found: " + what }, 404); }
}

public sealed class Server : IDisposable
{
    public static readonly Dictionary<string, Func<Req, Reply>> Hosts = new Dictionary<string, Func<Req, Reply>>(StringComparer.OrdinalIgnoreCase);
    public static readonly List<Func<IDisposable>> Others = new List<Func<IDisposable>>();

    public static void Files(string host) { Hosts[host] = ServeFile; }

    static Reply ServeFile(Req r)
    {
        string name = r.Path.Substring(r.Path.LastIndexOf('/') + 1);
        string path = Catalogue.File(name);
        if (path == null) return Reply.NotFound(r.Host + r.Path);
        return new Reply { Type = name.EndsWith(".png") ? "image/png" : "audio/mpeg", Body = File.ReadAllBytes(path) };
    }

    readonly HttpListener listener = new HttpListener();
    readonly List<IDisposable> others = new List<IDisposable>();
    public int Port { get; private set; }
    public string Url { get { return "http://127.0.0.1:" + Port; } }
    public Action<string> Log = delegate { };

    public static Server Start(int port)
    {
        if (port == 0)
        {
            TcpListener t = new TcpListener(IPAddress.Loopback, 0);
            t.Start(); port = ((IPEndPoint)t.LocalEndpoint).Port; t.Stop();
        }
        Server s = new Server { Port = port };
        s.listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        s.listener.Start();
        foreach (Func<IDisposable> o in Others) s.others.Add(o());
        new Thread(s.Loop) { IsBackground = true, Name = "services" }.Start();
        return s;
    }

    public void Stop() { Dispose(); }

    public void Dispose()
    {
        foreach (IDisposable o in others) o.Dispose();
        others.Clear();
        try { listener.Close(); } catch { }
    }

    void Loop()
    {
        while (listener.IsListening)
        {
            HttpListenerContext c;
            try { c = listener.GetContext(); } catch { return; }
            ThreadPool.QueueUserWorkItem(delegate { Answer(c); });
        }
    }

    void Answer(HttpListenerContext c)
    {
        Reply reply;
        Req r = Parse(c.Request);
        try
        {
            Func<Req, Reply> h;
            reply = Hosts.TryGetValue(r.Host, out h) ? h(r) : Reply.NotFound("host " + r.Host);
        }
        catch (Exception e) { reply = Reply.Json(new { error = e.Message }, 500); }
        Log(r.Method + " " + r.Host + "/" + r.Path + " -> " + reply.Status);
        try
        {
            c.Response.StatusCode = reply.Status;
            c.Response.ContentType = reply.Type;
            foreach (string k in reply.SetCookies) c.Response.Headers.Add("Set-Cookie", k);
            if (reply.Location != null) c.Response.RedirectLocation = reply.Location;
            c.Response.ContentLength64 = reply.Body.Length;
            c.Response.OutputStream.Write(reply.Body, 0, reply.Body.Length);
            c.Response.Close();
        }
        catch { }
    }

    // "/host/path/&a=1?b=2": the host, the path up to the first '&' or '?' without a trailing '/' (so the
    // host's root is ""), and every name=value after it.
    static Req Parse(HttpListenerRequest q)
    {
        Req r = new Req { Method = q.HttpMethod, Raw = q };
        string raw = q.RawUrl.TrimStart('/');
        int slash = raw.IndexOfAny(new[] { '/', '?', '&' });
        r.Host = slash < 0 ? raw : raw.Substring(0, slash);
        string rest = slash < 0 ? "" : raw.Substring(slash);
        int cut = rest.IndexOfAny(new[] { '?', '&' });
        r.Path = (cut < 0 ? rest : rest.Substring(0, cut)).TrimEnd('/');
        if (cut >= 0) foreach (string p in rest.Substring(cut + 1).Split('&', '?'))
        {
            int eq = p.IndexOf('=');
            if (p.Length == 0) continue;
            r.Query[Unescape(eq < 0 ? p : p.Substring(0, eq))] = eq < 0 ? "" : Unescape(p.Substring(eq + 1));
        }
        foreach (string p in (q.Headers["Cookie"] ?? "").Split(';'))
        {
            int eq = p.IndexOf('=');
            if (eq > 0) r.Cookies[p.Substring(0, eq).Trim()] = p.Substring(eq + 1).Trim();
        }
        if (q.HasEntityBody) using (StreamReader s = new StreamReader(q.InputStream, Encoding.UTF8)) r.Body = s.ReadToEnd();
        return r;
    }

    static string Unescape(string s) { return Uri.UnescapeDataString(s.Replace('+', ' ')); }

    static void Main(string[] args)
    {
        int port = args.Length > 0 ? int.Parse(args[0]) : 5151;
        using (Server s = Start(port))
        {
            s.Log = Console.WriteLine;
            Logins.Log = Console.WriteLine;
            Console.WriteLine("music services stand-in on " + s.Url + " (set MUSIC_SERVER=" + s.Url + ")");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
