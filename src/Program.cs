using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

/// <summary>Cifrado Ruida: fórmula de swizzle del cable.
/// La inversa se verifica: Unswz(Swz(b,m),m)==b.</summary>
static class Ruida {
    /// <summary>
    /// The first three XORs swap bit 0 and bit 7; then the byte is XORed with m and incremented mod
    /// 256. With b=0x80 and m=0x88, the swap gives 0x01, the XOR gives 0x89 and the result is 0x8A.
    /// </summary>
    public static byte Swz(int b, int m) {
        b ^= (b >> 7) & 0xFF;
        b ^= (b << 7) & 0xFF;
        b ^= (b >> 7) & 0xFF;
        b ^= m;
        return (byte)((b + 1) & 0xFF);
    }
    /// <summary>
    /// Undoes Swz by running its steps backwards: decrement mod 256, XOR with m, then the same
    /// three-XOR swap of bits 0 and 7. For example, 0x8A with m=0x88 gives 0x89, then 0x01, then
    /// 0x80.
    /// </summary>
    public static byte Unswz(int b, int m) {
        b = (b - 1) & 0xFF;
        b ^= m;
        b ^= (b >> 7) & 0xFF;
        b ^= (b << 7) & 0xFF;
        b ^= (b >> 7) & 0xFF;
        return (byte)b;
    }
    /// <summary>Respuesta numérica de 5 bytes en base 128 con signo de 35 bits.</summary>
    public static long Dec35(byte[] a, int off) {
        // Each of the five bytes contributes its low 7 bits, most significant first, building an
        // unsigned 35-bit value.
        long v = 0;
        for (int i = 0; i < 5; i++) v = v * 128 + (a[off + i] & 0x7F);
        // Two's-complement sign fix for 35 bits: five 0x7F bytes give 2^35-1, which becomes -1.
        if (v >= (1L << 34)) v -= (1L << 35);
        return v;
    }
}

/// <summary>UDP al puerto 50200 de la máquina. Si no hay respuesta, el paquete se repite.</summary>
class RuidaLink {
    public string Ip;
    public int Magic;
    /// <summary>
    /// Volatile because Api sets it from another request thread while a send loop on the
    /// lock-holding thread polls it between chunks.
    /// </summary>
    public volatile bool Abort;
    /// <summary>
    /// Created lazily by Open and set back to null by Close, so the next Send rebinds the port.
    /// </summary>
    UdpClient sock;

    public RuidaLink(string ip, int magic) { Ip = ip; Magic = magic; }

    /// <summary>
    /// Binds local port 40200 for both sending and receiving. A bind failure means another program
    /// holds the port, and it is reported with a user-facing message.
    /// </summary>
    void Open() {
        if (sock != null) return;
        try {
            sock = new UdpClient(new IPEndPoint(IPAddress.Any, 40200));
        } catch (SocketException) {
            throw new Exception("El puerto 40200 está ocupado: cierra RDWorks o LightBurn y vuelve a intentar.");
        }
        sock.Client.ReceiveTimeout = 400;
        try { sock.Client.IOControl(unchecked((int)0x9800000C), new byte[4], null); } catch { }
    }
    public void Close() { try { if (sock != null) sock.Close(); } catch { } sock = null; }

    /// <summary>
    /// Returns the datagram already unswizzled with the current Magic, or null when nothing arrives
    /// within ms milliseconds.
    /// </summary>
    byte[] Recv(int ms) {
        sock.Client.ReceiveTimeout = ms;
        try {
            IPEndPoint ep = null;
            byte[] r = sock.Receive(ref ep);
            for (int i = 0; i < r.Length; i++) r[i] = Ruida.Unswz(r[i], Magic);
            return r;
        } catch (SocketException) { return null; }
    }
    /// <summary>
    /// Discards queued datagrams, using a 1 ms timeout to end the loop, so a late reply to an
    /// earlier packet is not read as the answer to the next one.
    /// </summary>
    void Drain() {
        try {
            sock.Client.ReceiveTimeout = 1;
            while (true) { IPEndPoint ep = null; sock.Receive(ref ep); }
        } catch (SocketException) { }
    }

    /// <summary>Cifra los bytes con el valor mágico actual.</summary>
    public byte[] Sw(params int[] bytes) {
        // Swizzles each value with the link's Magic, so a changed magic needs a new RuidaLink; Api
        // does this.
        byte[] o = new byte[bytes.Length];
        for (int i = 0; i < bytes.Length; i++) o[i] = Ruida.Swz(bytes[i], Magic);
        return o;
    }

    /// <summary>Envía un paquete y devuelve la respuesta (en claro). null = la máquina respondió 0xCC.</summary>
    public byte[] Send(byte[] sw) {
        Open();
        // The packet is prefixed with a 16-bit big-endian sum of the swizzled bytes. For example,
        // a sum of 300 gives the prefix bytes 0x01 0x2C.
        int sum = 0; foreach (byte x in sw) sum += x;
        byte[] pkt = new byte[sw.Length + 2];
        pkt[0] = (byte)((sum >> 8) & 0xFF); pkt[1] = (byte)(sum & 0xFF);
        Buffer.BlockCopy(sw, 0, pkt, 2, sw.Length);
        // Up to 16 sends. Each send reads replies until a 400 ms gap, so a silent machine costs
        // about 6.4 s plus the reopen pause before the exception is thrown.
        for (int attempt = 0; attempt < 16; attempt++) {
            if (attempt == 8) { // mitad de los intentos sin respuesta: reabrir el socket
                Program.Log("Sin respuesta de " + Ip + ": reabriendo el socket UDP");
                Close(); Thread.Sleep(300); Open();
            }
            // Clearing stale datagrams before every resend keeps an old reply from matching this
            // attempt.
            Drain();
            sock.Send(pkt, pkt.Length, Ip, 50200);
            byte[] r;
            // One-byte replies other than 0xCC and 0xCF are skipped, and reading continues. Only a
            // multi-byte reply is returned.
            while ((r = Recv(400)) != null) {
                if (r.Length == 1 && r[0] == 0xCC) return null; // tarjeta no activada
                if (r.Length == 1 && r[0] == 0xCF) break;       // dormida: repetimos
                if (r.Length > 1) return r;
            }
        }
        Program.Log("La máquina no respondió en " + Ip);
        throw new Exception("La máquina no respondió en " + Ip + ". ¿Está encendida y en la misma red?");
    }
    public void Ping() { Send(Sw(0xCE)); }
    /// <summary>Regla de 0xDA 0x00 -&gt; 0xDA 0x01. Con tarjeta no activada respondería 0xCC.</summary>
    public long? Query(int hi, int lo) {
        // When Send returns null (a 0xCC reply), a further 800 ms read looks for the data frame.
        byte[] f = Send(Sw(0xDA, 0x00, hi, lo)) ?? Recv(800);
        // Skips up to three frames whose header is not DA 01 followed by the requested hi and lo,
        // for example replies to other commands.
        for (int i = 0; i < 3 && f != null && (f.Length < 4 || f[0] != 0xDA || f[1] != 0x01 || f[2] != hi || f[3] != lo); i++)
            f = Recv(800);
        // A valid reply needs 4 header bytes plus the 5 value bytes that Dec35 reads from offset
        // 4; anything else yields null.
        if (f == null || f.Length < 9 || f[0] != 0xDA || f[1] != 0x01 || f[2] != hi || f[3] != lo) return null;
        return Ruida.Dec35(f, 4);
    }
}

/// <summary>JSON mínimo (no negociable: cero dependencias externas).</summary>
static class Json {
    /// <summary>
    /// Recursive descent over a shared index. Objects become Dictionary&lt;string,object&gt;,
    /// arrays List&lt;object&gt;, numbers double, and an empty input returns null.
    /// </summary>
    public static object Parse(string s) { int i = 0; return Val(s, ref i); }
    static void Ws(string s, ref int i) { while (i < s.Length && char.IsWhiteSpace(s[i])) i++; }
    /// <summary>
    /// Dispatches on the first non-blank character. Each branch leaves i just past the value it
    /// consumed, which lets callers chain further reads.
    /// </summary>
    static object Val(string s, ref int i) {
        Ws(s, ref i);
        if (i >= s.Length) return null;
        char c = s[i];
        if (c == '{') {
            var d = new Dictionary<string, object>(); i++;
            Ws(s, ref i);
            if (s[i] == '}') { i++; return d; }
            while (true) {
                Ws(s, ref i);
                string k = (string)Val(s, ref i);
                // Steps over the separator without checking that it is a colon.
                Ws(s, ref i); i++; // :
                d[k] = Val(s, ref i);
                Ws(s, ref i);
                if (s[i] == ',') { i++; continue; }
                i++; return d;
            }
        }
        if (c == '[') {
            var l = new List<object>(); i++;
            Ws(s, ref i);
            if (s[i] == ']') { i++; return l; }
            while (true) {
                l.Add(Val(s, ref i));
                Ws(s, ref i);
                if (s[i] == ',') { i++; continue; }
                i++; return l;
            }
        }
        if (c == '"') {
            var sb = new StringBuilder(); i++;
            while (s[i] != '"') {
                if (s[i] == '\\') {
                    i++;
                    char e = s[i];
                    if (e == 'u') { sb.Append((char)Convert.ToInt32(s.Substring(i + 1, 4), 16)); i += 4; }
                    else sb.Append(e == 'n' ? '\n' : e == 't' ? '\t' : e);
                } else sb.Append(s[i]);
                i++;
            }
            i++;
            return sb.ToString();
        }
        if (s.Substring(i).StartsWith("true")) { i += 4; return true; }
        if (s.Substring(i).StartsWith("false")) { i += 5; return false; }
        if (s.Substring(i).StartsWith("null")) { i += 4; return null; }
        // Numbers are whatever run of sign, digit, dot and exponent characters follows, parsed
        // with InvariantCulture so the decimal point is always '.'.
        int j = i;
        while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
        return double.Parse(s.Substring(j, i - j), CultureInfo.InvariantCulture);
    }
    public static string Esc(string s) {
        var sb = new StringBuilder("\"");
        foreach (char c in s) {
            if (c == '"' || c == '\\') sb.Append('\\').Append(c);
            else if (c < 32) sb.AppendFormat("\\u{0:x4}", (int)c);
            else sb.Append(c);
        }
        return sb.Append('"').ToString();
    }
}

/// <summary>Puente local entre la página web y la máquina láser.</summary>
static class Program {
    const int PORT = 8765;
    const string WEB = "https://laserweb.example/laser/";
    const string VERSION = "1.2.2";
    static readonly string[] ORIGINS = { "https://laserweb.example", "https://www.laserweb.example" };
    static RuidaLink link;
    static readonly object linkLock = new object();
    /// <summary>
    /// Progress of the current /api/send: chunks sent and total, written by the send loop and read
    /// by /api/progress on other threads.
    /// </summary>
    static volatile int progI, progN;
    /// <summary>
    /// Text shown by the tray Estado item. Install, EnsureFirewall and Api update it.
    /// </summary>
    static string status = "Esperando conexión";
    static NotifyIcon tray;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool DeleteFile(string name);
    /// <summary>
    /// Per-user folder that holds both the installed copy of the program and the log file.
    /// </summary>
    static string Dir {
        get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LanvedorLaser"); }
    }
    /// <summary>
    /// Logging failures are swallowed, so a log problem never stops the bridge.
    /// </summary>
    public static void Log(string m) {
        try { Directory.CreateDirectory(Dir); File.AppendAllText(Path.Combine(Dir, "conector.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + m + "\r\n"); }
        catch { }
    }
    static void Fatal(Exception e) {
        Log("ERROR: " + e);
        try { MessageBox.Show("El Conector Lanvedor Laser tuvo un problema:\n\n" + e.Message + "\n\nDetalle guardado en:\n" + Path.Combine(Dir, "conector.log"), "Lanvedor Laser", MessageBoxButtons.OK, MessageBoxIcon.Error); } catch { }
    }

    [STAThread]
    static void Main(string[] args) {
        // Routes unhandled exceptions from any thread, and from the WinForms loop, to Fatal, which
        // logs them and shows a dialog.
        AppDomain.CurrentDomain.UnhandledException += (s, e) => Fatal(e.ExceptionObject as Exception ?? new Exception("error desconocido"));
        Application.ThreadException += (s, e) => Fatal(e.Exception);
        try { Run(args); } catch (Exception e) { Fatal(e); }
    }

    static void Run(string[] args) {
        Log("Inicio " + VERSION + " desde " + Application.ExecutablePath + " args=" + string.Join(" ", args));
        bool silent = Array.IndexOf(args, "--oculto") >= 0;
        bool noInstall = Array.IndexOf(args, "--sin-instalar") >= 0;
        // Something answering on the port is treated as a running instance. Checking this before
        // Install keeps a second launch from reinstalling or binding twice.
        if (PortBusy()) { // ya hay un conector en marcha: abrir la web y salir
            if (!silent) OpenWeb();
            return;
        }
        bool fresh = false;
        // Skipped with --sin-instalar. fresh drives the first-run dialog and suppresses opening
        // the page.
        if (!noInstall && Environment.OSVersion.Platform == PlatformID.Win32NT) fresh = Install();

        // Bound to loopback only, so only programs on this computer can reach the HTTP API.
        TcpListener listener = new TcpListener(IPAddress.Loopback, PORT);
        try { listener.Start(); }
        catch (Exception e) { Log("No se pudo abrir el puerto " + PORT + ": " + e.Message); MessageBox.Show("No se pudo abrir el puerto " + PORT + " (¿otro programa lo usa?).\n" + e.Message, "Lanvedor Laser", MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
        Log("Escuchando en 127.0.0.1:" + PORT);
        // Background thread, so it ends when the message loop exits.
        Thread srv = new Thread(() => Serve(listener)); srv.IsBackground = true; srv.Start();

        // Console mode blocks here forever and never creates the tray icon.
        if (Array.IndexOf(args, "--consola") >= 0) { Console.WriteLine("Conector Lanvedor Laser " + VERSION + " en http://127.0.0.1:" + PORT); Thread.Sleep(Timeout.Infinite); }

        Application.EnableVisualStyles();
        tray = new NotifyIcon();
        try { tray.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { tray.Icon = SystemIcons.Application; }
        tray.Text = "Conector Lanvedor Laser";
        ContextMenu cm = new ContextMenu();
        cm.MenuItems.Add("Abrir Lanvedor Laser", (s, e) => OpenWeb());
        cm.MenuItems.Add("Estado", (s, e) => MessageBox.Show("Conector Lanvedor Laser " + VERSION + "\n\n" + status + "\n\nCierra RDWorks o LightBurn mientras usas Lanvedor Laser.", "Lanvedor Laser"));
        cm.MenuItems.Add("-");
        cm.MenuItems.Add("Salir", (s, e) => { tray.Visible = false; Application.Exit(); });
        tray.ContextMenu = cm;
        tray.DoubleClick += (s, e) => OpenWeb();
        tray.Visible = true;

        if (fresh) MessageBox.Show("Conector Lanvedor Laser instalado y activo.\n\nQueda junto al reloj (logo de Lanvedor) y se iniciará solo con Windows.\nVuelve a la página de Lanvedor Laser: se conectará sola.", "Lanvedor Laser", MessageBoxButtons.OK, MessageBoxIcon.Information);
        if (!silent) {
            tray.ShowBalloonTip(4000, "Lanvedor Laser", "Conector activo. Vuelve a la página de Lanvedor Laser.", ToolTipIcon.Info);
            if (!fresh) OpenWeb();
        }
        // Message loop with no form. It runs until the Salir menu item calls Application.Exit.
        Application.Run();
    }

    /// <summary>
    /// True only when a connection to the port completes within 300 ms. Any exception counts as
    /// free.
    /// </summary>
    static bool PortBusy() {
        try {
            TcpClient c = new TcpClient();
            IAsyncResult r = c.BeginConnect("127.0.0.1", PORT, null, null);
            bool ok = r.AsyncWaitHandle.WaitOne(300) && c.Connected;
            c.Close();
            return ok;
        } catch { return false; }
    }
    static void OpenWeb() { try { Process.Start(WEB); } catch { } }

    /// <summary>True si es la primera vez que se instala.</summary>
    static bool Install() {
        bool fresh = false;
        try {
            string target = Path.Combine(Dir, "ConectorLanvedorLaser.exe");
            string self = Application.ExecutablePath;
            // Measured before the copy, so it reports whether an installed copy existed
            // beforehand.
            fresh = !File.Exists(target);
            // When already running from the installed path, copying onto itself is skipped.
            if (!string.Equals(Path.GetFullPath(self), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase)) {
                Directory.CreateDirectory(Dir);
                // Copy failures from a locked target are ignored, and the existing copy is kept.
                try { File.Copy(self, target, true); } catch (IOException) { } // en uso: se conserva el existente
                // Removes the Zone.Identifier alternate stream that Windows attaches to downloaded
                // files.
                try { DeleteFile(target + ":Zone.Identifier"); } catch { }
            }
            // Registers a per-user URL scheme whose open command starts the installed copy with
            // --oculto.
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\Classes\osirionlaser")) {
                k.SetValue("", "URL:Lanvedor Laser");
                k.SetValue("URL Protocol", "");
                using (RegistryKey i = k.CreateSubKey("DefaultIcon")) i.SetValue("", "\"" + target + "\",0");
                using (RegistryKey c = k.CreateSubKey(@"shell\open\command")) c.SetValue("", "\"" + target + "\" --oculto");
            }
            // Per-user autostart entry, also hidden.
            using (RegistryKey r = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                r.SetValue("ConectorLanvedorLaser", "\"" + target + "\" --oculto");
            Log("Instalado en " + target + (fresh ? " (nuevo)" : ""));
            EnsureFirewall();
        } catch (Exception e) { status = "Aviso de instalación: " + e.Message; Log("Instalación: " + e); }
        return fresh;
    }

    static void EnsureFirewall() {
        // Either rule name counts. netsh exits with 0 when the named rule exists, and then nothing
        // is added.
        foreach (string name in new[] { "Lanvedor Laser - Ruida UDP", "LanvedorLaserRuidaUDP" }) {
            try {
                ProcessStartInfo q = new ProcessStartInfo("netsh", "advfirewall firewall show rule name=\"" + name + "\"");
                q.CreateNoWindow = true;
                q.UseShellExecute = false;
                q.RedirectStandardOutput = true;
                Process p = Process.Start(q);
                p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode == 0) return;
            } catch { }
        }
        try {
            // The runas verb requests elevation. If the prompt is declined, Process.Start throws,
            // and the catch records that in status.
            ProcessStartInfo r = new ProcessStartInfo("netsh", "advfirewall firewall add rule name=LanvedorLaserRuidaUDP dir=in action=allow protocol=UDP localport=40200 profile=any");
            r.Verb = "runas";
            r.UseShellExecute = true;
            r.WindowStyle = ProcessWindowStyle.Hidden;
            Process.Start(r).WaitForExit();
        } catch (Exception e) {
            status = "No se creó la regla del firewall (se canceló el permiso).";
            Log("Firewall: " + e.Message);
        }
    }

    /// <summary>
    /// Each accepted client is handled on the thread pool. Accept errors are logged, and a 200 ms
    /// pause keeps the loop from spinning.
    /// </summary>
    static void Serve(TcpListener l) {
        while (true) {
            try { TcpClient c = l.AcceptTcpClient(); ThreadPool.QueueUserWorkItem(_ => Handle(c)); }
            catch (Exception e) { Log("Accept: " + e.Message); Thread.Sleep(200); }
        }
    }
    /// <summary>
    /// Minimal HTTP/1.1 handler serving one request per connection. Any exception silently drops
    /// the connection, which the using block closes.
    /// </summary>
    static void Handle(TcpClient c) {
        try {
            using (c) {
                c.ReceiveTimeout = 30000;
                NetworkStream ns = c.GetStream();
                string head = ReadHead(ns);
                if (head == null) return;
                string[] lines = head.Split(new[] { "\r\n" }, StringSplitOptions.None);
                string[] req = lines[0].Split(' ');
                if (req.Length < 2) return;
                string method = req[0], path = req[1].Split('?')[0];
                var h = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Header names are case-insensitive, and a repeated header keeps its last value.
                for (int i = 1; i < lines.Length; i++) { int k = lines[i].IndexOf(':'); if (k > 0) h[lines[i].Substring(0, k).Trim()] = lines[i].Substring(k + 1).Trim(); }
                string origin;
                h.TryGetValue("Origin", out origin);
                // Only exact matches from ORIGINS are echoed back in CORS headers.
                bool allowed = origin != null && Array.IndexOf(ORIGINS, origin) >= 0;
                string body = "";
                string cl; if (h.TryGetValue("Content-Length", out cl)) {
                    // A non-numeric Content-Length throws and drops the connection. Lengths above
                    // 50,000,000 are refused.
                    int len = int.Parse(cl);
                    if (len > 50000000) return;
                    byte[] b = new byte[len]; int got = 0;
                    // A body that ends early is used as far as it was read.
                    while (got < len) { int n = ns.Read(b, got, len - got); if (n <= 0) break; got += n; }
                    body = Encoding.UTF8.GetString(b, 0, got);
                }
                // Routes are tried in order: CORS preflight, redirect of / to the web page, hello,
                // progress, 404 for any other non-POST, and then the origin check before Api.
                if (method == "OPTIONS") { Write(ns, 204, "", allowed ? origin : null, "Access-Control-Allow-Methods: GET, POST, OPTIONS\r\nAccess-Control-Allow-Headers: Content-Type\r\nAccess-Control-Max-Age: 600\r\n"); return; }
                if (method == "GET" && path == "/") { Write(ns, 302, "", null, "Location: " + WEB + "\r\n"); return; }
                if (method == "GET" && path == "/api/hello") { Write(ns, 200, "{\"ok\":true,\"bridge\":\"lanvedor\",\"app\":\"conector\",\"version\":\"" + VERSION + "\"}", allowed ? origin : null, null); return; }
                if (method == "GET" && path == "/api/progress") { Write(ns, 200, "{\"i\":" + progI + ",\"n\":" + progN + "}", allowed ? origin : null, null); return; }
                if (method != "POST") { Write(ns, 404, "{\"error\":\"no encontrado\"}", null, null); return; }
                // A POST without an Origin header passes. One with an unlisted Origin gets 403 and
                // never reaches the machine.
                if (origin != null && !allowed) { Write(ns, 403, "{\"ok\":false,\"error\":\"origen no permitido\"}", null, null); return; }
                Write(ns, 200, Api(path, body), allowed ? origin : null, null);
            }
        } catch { }
    }

    /// <summary>
    /// Reads byte by byte until the blank line that ends the headers and returns them without it.
    /// Returns null if the stream ends or the headers exceed 16384 characters.
    /// </summary>
    static string ReadHead(NetworkStream ns) {
        StringBuilder sb = new StringBuilder(); int prev = 0, c;
        while ((c = ns.ReadByte()) >= 0) {
            sb.Append((char)c);
            if (c == '\n') { if (prev == '\r' && sb.Length >= 4 && sb.ToString(sb.Length - 4, 4) == "\r\n\r\n") return sb.ToString(0, sb.Length - 4); }
            prev = c;
            if (sb.Length > 16384) return null;
        }
        return null;
    }
    /// <summary>
    /// Codes other than 200, 204, 302 and 403 are all labelled Not Found. Connection: close matches
    /// the one-request-per-connection handling.
    /// </summary>
    static void Write(NetworkStream ns, int code, string body, string origin, string extra) {
        string st = code == 200 ? "OK" : code == 204 ? "No Content" : code == 302 ? "Found" : code == 403 ? "Forbidden" : "Not Found";
        byte[] b = Encoding.UTF8.GetBytes(body);
        StringBuilder sb = new StringBuilder();
        sb.Append("HTTP/1.1 ").Append(code).Append(" ").Append(st).Append("\r\n");
        if (origin != null) sb.Append("Access-Control-Allow-Origin: ").Append(origin).Append("\r\nVary: Origin\r\nAccess-Control-Allow-Private-Network: true\r\n");
        if (extra != null) sb.Append(extra);
        if (code != 204) sb.Append("Content-Type: application/json; charset=utf-8\r\n");
        // Content-Length counts UTF-8 bytes, not characters, so "ñ" counts as 2.
        sb.Append("Content-Length: ").Append(b.Length).Append("\r\nConnection: close\r\n\r\n");
        byte[] h = Encoding.ASCII.GetBytes(sb.ToString());
        ns.Write(h, 0, h.Length); if (b.Length > 0) ns.Write(b, 0, b.Length);
        ns.Flush();
    }

    /// <summary>
    /// Expects a JSON array of numbers. Convert.ToInt32 rounds each double, and the byte cast keeps
    /// the low 8 bits, so 300 becomes 0x2C.
    /// </summary>
    static byte[] Bytes(object o) { List<object> l = (List<object>)o; byte[] r = new byte[l.Count]; for (int i = 0; i < l.Count; i++) r[i] = (byte)Convert.ToInt32(l[i]); return r; }
    static string Num(long? v) { return v == null ? "null" : v.Value.ToString(); }

    /// <summary>
    /// Returns a JSON string for every outcome. Parse errors, bad IPs and machine errors all come
    /// back as ok:false with a message.
    /// </summary>
    static string Api(string path, string body) {
        Dictionary<string, object> q;
        try { q = (Dictionary<string, object>)Json.Parse(body); } catch { return "{\"ok\":false,\"error\":\"petición inválida\"}"; }
        if (q == null) return "{\"ok\":false,\"error\":\"petición inválida\"}";
        object o;
        string ip = q.TryGetValue("ip", out o) ? o as string : null;
        // The magic defaults to 0x88 when it is absent or not a number.
        int magic = q.TryGetValue("magic", out o) && o is double ? (int)(double)o : 0x88;
        // Only the dotted four-group digit shape is checked.
        if (ip == null || !Regex.IsMatch(ip, @"^\d{1,3}(\.\d{1,3}){3}$")) return "{\"ok\":false,\"error\":\"IP inválida\"}";
        // Raised before taking the lock: a /api/send loop holding linkLock sees Abort between
        // chunks and throws. This control request then waits for the lock and sends its own bytes.
        if (path == "/api/control" && q.TryGetValue("urgent", out o) && o is bool && (bool)o) { RuidaLink L = link; if (L != null) L.Abort = true; }
        lock (linkLock) {
            try {
                // A new ip or magic replaces the link, because swizzling depends on Magic and the
                // socket is bound per link.
                if (link == null || link.Ip != ip || link.Magic != magic) { if (link != null) link.Close(); link = new RuidaLink(ip, magic); }
                if (path == "/api/ping") { link.Ping(); status = "Conectado con la máquina en " + ip; return "{\"ok\":true}"; }
                if (path == "/api/info") {
                    link.Ping(); status = "Conectado con la máquina en " + ip;
                    // Six sequential queries, each of which may wait for its reply. A failed query
                    // becomes JSON null, not an error.
                    return "{\"ok\":true,\"card\":" + Num(link.Query(0x05, 0x7E)) + ",\"bedX\":" + Num(link.Query(0x00, 0x26)) + ",\"bedY\":" + Num(link.Query(0x00, 0x36)) +
                        ",\"posX\":" + Num(link.Query(0x04, 0x21)) + ",\"posY\":" + Num(link.Query(0x04, 0x31)) + ",\"status\":" + Num(link.Query(0x04, 0x00)) + "}";
                }
                if (path == "/api/position") return "{\"ok\":true,\"posX\":" + Num(link.Query(0x04, 0x21)) + ",\"posY\":" + Num(link.Query(0x04, 0x31)) + ",\"status\":" + Num(link.Query(0x04, 0x00)) + "}";
                if (path == "/api/send") {
                    List<object> c = q.TryGetValue("chunks", out o) ? (List<object>)o : new List<object>();
                    // Abort is cleared and progress reset before the first chunk, so a cancel from
                    // an earlier job does not stop this one.
                    link.Abort = false; progI = 0; progN = c.Count;
                    link.Ping();
                    // Chunks go out one Send at a time, each waiting for its reply or retries.
                    // progI counts completed chunks.
                    for (int i = 0; i < c.Count; i++) { if (link.Abort) throw new Exception("Envío cancelado"); link.Send(Bytes(c[i])); progI = i + 1; }
                    status = "Último trabajo enviado a " + ip + " (" + DateTime.Now.ToShortTimeString() + ")";
                    return "{\"ok\":true}";
                }
                if (path == "/api/control") { link.Send(Bytes(q.TryGetValue("bytes", out o) ? o : new List<object>())); return "{\"ok\":true}"; }
                return "{\"ok\":false,\"error\":\"no encontrado\"}";
            } catch (Exception e) {
                Log(path + ": " + e.Message);
                // Dropping the link makes the next request open a fresh socket and free port 40200
                // in between.
                if (link != null) { link.Close(); link = null; }
                return "{\"ok\":false,\"error\":" + Json.Esc(e.Message) + "}";
            }
        }
    }
}
