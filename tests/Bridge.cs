using System;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Arranca el conector como se arranca él mismo (Program.Main) y le habla por HTTP como la página.</summary>
static class Bridge {
    public const string Page = "https://laserweb.example";
    public static readonly string LogFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LanvedorLaser", "conector.log");
    /// <summary>
    /// Byte length of the log when the first Start ran; LogSinceStart reads only from here on, so
    /// entries from earlier runs are not searched.
    /// </summary>
    public static long LogMark;
    static readonly object gate = new object();
    static bool started;
    static RuidaMachine machine;

    /// <summary>
    /// Program.Main is private and static, so it is found by reflection, and args is wrapped in an
    /// object array as its single parameter.
    /// </summary>
    public static void Main(params string[] args) { typeof(Program).GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { args }); }
    public static void Start() {
        lock (gate) {
            if (started) return;
            LogMark = File.Exists(LogFile) ? new FileInfo(LogFile).Length : 0;
            Thread t = new Thread(() => Main("--consola", "--sin-instalar")); t.IsBackground = true; t.Start();
            // Polls /api/hello up to 100 times, 100 ms apart (about 10 s in all). A refused
            // connect throws SocketException and is retried. If no attempt succeeds, started stays
            // false and the next call launches another connector thread.
            for (int i = 0; i < 100 && !started; i++) { try { Http("GET", "/api/hello"); started = true; } catch (SocketException) { Thread.Sleep(100); } }
        }
    }
    /// <summary>El sustituto de la máquina en 127.0.0.1:50200, con el conector ya arrancado.</summary>
    public static RuidaMachine Machine { get { Start(); lock (gate) return machine ?? (machine = new RuidaMachine(0x88)); } }
    public static string LogSinceStart() {
        // FileShare.ReadWrite lets the log be read while the connector still holds it open for
        // writing.
        using (var f = new FileStream(LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) { f.Position = LogMark; return new StreamReader(f).ReadToEnd(); }
    }

    /// <summary>Respuesta completa (cabeceras y cuerpo).</summary>
    public static string Http(string method, string path, string body = null, string origin = Page) {
        using (TcpClient c = new TcpClient("127.0.0.1", 8765)) {
            NetworkStream s = c.GetStream();
            byte[] b = Encoding.UTF8.GetBytes(body ?? "");
            // Origin is sent only when not null, and Content-Type with Content-Length only when a
            // body is given, so tests can send requests that lack either.
            string h = method + " " + path + " HTTP/1.1\r\nHost: 127.0.0.1:8765\r\n" + (origin != null ? "Origin: " + origin + "\r\n" : "") + (body != null ? "Content-Type: application/json\r\nContent-Length: " + b.Length + "\r\n" : "") + "\r\n";
            byte[] hb = Encoding.ASCII.GetBytes(h);
            s.Write(hb, 0, hb.Length); s.Write(b, 0, b.Length);
            // ReadToEnd returns only when the server closes the connection, so this relies on the
            // connector closing after each response.
            return new StreamReader(s, Encoding.UTF8).ReadToEnd();
        }
    }
    /// <summary>Cuerpo de la respuesta a un POST de la página.</summary>
    public static string Api(string path, string json) { Start(); string r = Http("POST", path, json); return r.Substring(r.IndexOf("\r\n\r\n") + 4); }
    /// <summary>Bytes cifrados como los manda la página, en JSON.</summary>
    public static string Chunk(int magic, params int[] plain) {
        // The bytes from Sw are joined as decimal numbers into a JSON array.
        return "[" + string.Join(",", new RuidaLink(null, magic).Sw(plain)) + "]";
    }
}
