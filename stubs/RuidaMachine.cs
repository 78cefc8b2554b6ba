// Sustituto (stand-in) de la controladora Ruida de la cortadora láser, un dispositivo que aquí no está.
// No es la máquina: escucha UDP en 127.0.0.1:50200 y responde como espera RuidaLink del conector.
// Uso: mono RuidaMachine.exe [magic en hex, 88 por defecto] [registro=valor ...], p. ej. 0421=-2000
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

public class RuidaMachine {
    public volatile int Magic;
    /// <summary>Registros (hi*256+lo) que lee el conector: tarjeta, cama, posición y estado.</summary>
    public readonly Dictionary<int, long> Regs = new Dictionary<int, long> {
        { 0x057E, 0x65106510 }, { 0x0026, 600000 }, { 0x0036, 400000 }, { 0x0421, 0 }, { 0x0431, 0 }, { 0x0400, 0 } };
    /// <summary>Cargas recibidas, ya descifradas.</summary>
    public readonly List<byte[]> Received = new List<byte[]>();
    readonly UdpClient sock;

    public RuidaMachine(int magic) {
        Magic = magic;
        sock = new UdpClient(new IPEndPoint(IPAddress.Loopback, 50200));
        Thread t = new Thread(Loop); t.IsBackground = true; t.Start();
    }

    void Loop() {
        while (true) {
            IPEndPoint ep = null; byte[] d;
            try { d = sock.Receive(ref ep); } catch (SocketException) { continue; }
            if (d.Length < 2) continue;
            int sum = 0; for (int i = 2; i < d.Length; i++) sum += d[i];
            if (((d[0] << 8) | d[1]) != (sum & 0xFFFF)) continue; // suma incorrecta: sin respuesta
            byte[] p = new byte[d.Length - 2];
            for (int i = 0; i < p.Length; i++) p[i] = Ruida.Unswz(d[i + 2], Magic);
            Console.WriteLine(BitConverter.ToString(p).Replace("-", " "));
            lock (Received) Received.Add(p);
            Reply(ep, 0xCC);
            if (p.Length >= 4 && p[0] == 0xDA && p[1] == 0x00) {
                long v; lock (Regs) Regs.TryGetValue((p[2] << 8) | p[3], out v);
                int[] r = { 0xDA, 0x01, p[2], p[3], 0, 0, 0, 0, 0 };
                for (int i = 0; i < 5; i++) r[4 + i] = (int)((v >> (28 - 7 * i)) & 0x7F); // base 128, 35 bits con signo
                Reply(ep, r);
            }
        }
    }
    void Reply(IPEndPoint ep, params int[] b) {
        byte[] o = new RuidaLink(null, Magic).Sw(b);
        sock.Send(o, o.Length, ep);
    }

    static void Main(string[] args) {
        RuidaMachine m = new RuidaMachine(0x88);
        foreach (string a in args) {
            int k = a.IndexOf('=');
            if (k < 0) m.Magic = Convert.ToInt32(a, 16);
            else m.Regs[Convert.ToInt32(a.Substring(0, k), 16)] = long.Parse(a.Substring(k + 1));
        }
        Console.WriteLine("Sustituto de la máquina Ruida en udp://127.0.0.1:50200, magic 0x" + m.Magic.ToString("X2"));
        Thread.Sleep(Timeout.Infinite);
    }
}
