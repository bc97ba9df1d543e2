// A stand-in for the services' QR logins and for the phone that scans the code. Every service keeps its
// pending keys and accounts here:
//   Logins.New(service)        a pending key, waiting; Logins.Find(key) gives it back (null when unknown)
//   pending.Expired            left unconfirmed longer than Logins.KeyLife
//   Logins.ByToken(token)      the signed-in user of a token, null when the token is unknown
//   Logins.ById(service, id)   the user with that user id
//   Logins.Qr(text)            a PNG of a real QR code of text
// The phone: GET /phone/scan?key=K marks the key scanned, /phone/confirm?key=K confirms it and makes the
// account. Accounts are never VIP.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;

public sealed class User
{
    public long Id;
    public string Service, Token, Nickname;
}

public sealed class Pending
{
    public const int Waiting = 0, Scanned = 1, Confirmed = 2;
    public string Key, Service;
    public DateTime Created = DateTime.UtcNow;
    public int State;
    public User User;
    public bool Expired { get { return State != Confirmed && DateTime.UtcNow - Created > Logins.KeyLife; } }
}

public static class Logins
{
    public static TimeSpan KeyLife = TimeSpan.FromMinutes(2);
    static readonly Dictionary<string, Pending> pending = new Dictionary<string, Pending>();
    static readonly Dictionary<string, User> accounts = new Dictionary<string, User>();
    static long lastId = 10000000;
    public static Action<string> Log = delegate { };

    [ModuleInitializer]
    internal static void Register() { Server.Hosts["phone"] = Phone; }

    public static string NewToken() { return Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant(); }

    public static Pending New(string service)
    {
        Pending p = new Pending { Key = NewToken(), Service = service };
        lock (pending) pending[p.Key] = p;
        Log(service + " QR login waiting, key " + p.Key + ": the phone is /phone/scan?key=" + p.Key + ", then /phone/confirm?key=" + p.Key);
        return p;
    }

    public static Pending Find(string key)
    {
        Pending p;
        lock (pending) return key != null && pending.TryGetValue(key, out p) ? p : null;
    }

    public static User ByToken(string token)
    {
        User a;
        lock (accounts) return token != null && accounts.TryGetValue(token, out a) ? a : null;
    }

    public static User ById(string service, long id)
    {
        lock (accounts) foreach (User a in accounts.Values) if (a.Service == service && a.Id == id) return a;
        return null;
    }

    static Reply Phone(Req r)
    {
        Pending p = Find(r.Q("key"));
        if (p == null || p.Expired) return Reply.NotFound("login key");
        lock (p)
        {
            if (r.Path == "/scan" && p.State == Pending.Waiting) p.State = Pending.Scanned;
            else if (r.Path == "/confirm" && p.State != Pending.Confirmed)
            {
                User a = new User { Service = p.Service, Token = NewToken() };
                lock (accounts) { a.Id = ++lastId; accounts[a.Token] = a; }
                a.Nickname = "Listener " + a.Id % 1000;
                p.User = a;
                p.State = Pending.Confirmed;
            }
            else if (r.Path != "/scan" && r.Path != "/confirm") return Reply.NotFound(r.Path);
            return Reply.Json(new { key = p.Key, service = p.Service, state = new[] { "waiting", "scanned", "confirmed" }[p.State] });
        }
    }

    // A grey-scale PNG, 4 pixels a module and a 4-module quiet zone.
    public static byte[] Qr(string text)
    {
        bool[,] m = ImmersiveMusic.Core.QrCode.Encode(text);
        int n = m.GetLength(0), scale = 4, size = (n + 8) * scale;
        byte[] raw = new byte[size * (size + 1)];
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                int r = y / scale - 4, c = x / scale - 4;
                bool dark = r >= 0 && c >= 0 && r < n && c < n && m[r, c];
                raw[y * (size + 1) + 1 + x] = dark ? (byte)0 : (byte)255;
            }
        MemoryStream z = new MemoryStream();
        using (ZLibStream s = new ZLibStream(z, CompressionLevel.Optimal, true)) s.Write(raw, 0, raw.Length);
        MemoryStream png = new MemoryStream();
        png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });
        byte[] head = new byte[13];
        BigEndian(head, 0, size); BigEndian(head, 4, size); head[8] = 8; head[9] = 0;
        Chunk(png, "IHDR", head); Chunk(png, "IDAT", z.ToArray()); Chunk(png, "IEND", new byte[0]);
        return png.ToArray();
    }

    static void BigEndian(byte[] b, int at, int v) { b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v; }

    static void Chunk(Stream s, string type, byte[] data)
    {
        byte[] b = new byte[12 + data.Length];
        BigEndian(b, 0, data.Length);
        Encoding.ASCII.GetBytes(type, 0, 4, b, 4);
        data.CopyTo(b, 8);
        uint crc = 0xFFFFFFFF;
        for (int i = 4; i < 8 + data.Length; i++)
        {
            crc ^= b[i];
            for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
        }
        BigEndian(b, 8 + data.Length, (int)~crc);
        s.Write(b, 0, b.Length);
    }
}
