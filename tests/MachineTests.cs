using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

/// <summary>Trabajos de la máquina por el sustituto de stubs/ en 127.0.0.1:50200.</summary>
public class MachineTests {
    /// <summary>
    /// JSON fragment naming the loopback address where RuidaMachine listens.
    /// </summary>
    const string Ip = "\"ip\":\"127.0.0.1\"";
    /// <summary>
    /// Concatenates the last k received payloads in arrival order, under the same lock the receive
    /// thread uses. If k exceeds the count, Skip gets a negative number and every payload is
    /// returned.
    /// </summary>
    static byte[] Last(RuidaMachine m, int k) { lock (m.Received) return m.Received.Skip(m.Received.Count - k).SelectMany(p => p).ToArray(); }

    [Fact]
    public void PingInfoAndPositionReadTheMachine() {
        RuidaMachine m = Bridge.Machine;
        // Written under the Regs lock because the receive thread reads Regs under that lock when
        // it answers register queries.
        lock (m.Regs) { m.Regs[0x0421] = -2000; m.Regs[0x0431] = 1500; m.Regs[0x0400] = 6; }
        Assert.Equal("{\"ok\":true}", Bridge.Api("/api/ping", "{" + Ip + "}"));
        // A ping is one payload holding the single byte 0xCE.
        Assert.Equal(new byte[] { 0xCE }, Last(m, 1));
        // The private static status field is read by reflection to confirm that the connector
        // recorded the connection.
        Assert.Equal("Conectado con la máquina en 127.0.0.1", typeof(Program).GetField("status", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null));
        // Each field is a register read: card from 0x057E (0x65106510 = 1695573264), bedX from
        // 0x0026, bedY from 0x0036, posX from 0x0421, posY from 0x0431 and status from 0x0400.
        Assert.Equal("{\"ok\":true,\"card\":1695573264,\"bedX\":600000,\"bedY\":400000,\"posX\":-2000,\"posY\":1500,\"status\":6}", Bridge.Api("/api/info", "{" + Ip + "}"));
        // 136 is 0x88, the machine's current magic.
        Assert.Equal("{\"ok\":true,\"posX\":-2000,\"posY\":1500,\"status\":6}", Bridge.Api("/api/position", "{" + Ip + ",\"magic\":136}"));
        // With the machine switched to 0x11, magic 17 in the request must still give the same
        // reading, so the request's magic is used for encoding and decoding. The finally block
        // restores 0x88 for the other tests.
        m.Magic = 0x11;
        try {
            Assert.Equal("{\"ok\":true,\"posX\":-2000,\"posY\":1500,\"status\":6}", Bridge.Api("/api/position", "{" + Ip + ",\"magic\":17}"));
        } finally { m.Magic = 0x88; }
    }

    [Fact]
    public void SendAndControlReachTheMachine() {
        RuidaMachine m = Bridge.Machine;
        // The test encodes both chunks with magic 0x88, and the connector relays them.
        Assert.Equal("{\"ok\":true}", Bridge.Api("/api/send", "{" + Ip + ",\"chunks\":[" + Bridge.Chunk(0x88, 0xD8, 0x12) + "," + Bridge.Chunk(0x88, 0x88, 1, 2, 3, 4, 5) + "]}"));
        // The machine receives a 0xCE payload before the two chunks, three payloads in all.
        Assert.Equal(new byte[] { 0xCE, 0xD8, 0x12, 0x88, 1, 2, 3, 4, 5 }, Last(m, 3));
        // After the send, progress reports i = n = 2, the number of chunks.
        Assert.EndsWith("{\"i\":2,\"n\":2}", Bridge.Http("GET", "/api/progress"));
        Assert.Equal("{\"ok\":true}", Bridge.Api("/api/control", "{" + Ip + ",\"bytes\":" + Bridge.Chunk(0x88, 0xD9, 0x10) + "}"));
        // The control bytes arrive as a payload of their own.
        Assert.Equal(new byte[] { 0xD9, 0x10 }, Last(m, 1));
    }

    [Fact]
    public async Task UrgentControlStopsALongSend() {
        RuidaMachine m = Bridge.Machine;
        // 3000 identical chunks make the send long enough to interrupt.
        string chunks = string.Join(",", Enumerable.Repeat(Bridge.Chunk(0x88, 0xD8, 0x12), 3000));
        // Api blocks until the send ends, so it runs on the thread pool while this thread polls
        // progress until it moves off i = 0, n = 0.
        Task<string> send = Task.Run(() => Bridge.Api("/api/send", "{" + Ip + ",\"chunks\":[" + chunks + "]}"));
        while (!send.IsCompleted && Bridge.Http("GET", "/api/progress").EndsWith("{\"i\":0,\"n\":0}")) Thread.Sleep(5);
        // An urgent control is accepted while the send is still running.
        Assert.Equal("{\"ok\":true}", Bridge.Api("/api/control", "{" + Ip + ",\"urgent\":true,\"bytes\":" + Bridge.Chunk(0x88, 0xD9, 0x11) + "}"));
        // The interrupted send ends with the cancellation error.
        Assert.Equal("{\"ok\":false,\"error\":\"Envío cancelado\"}", await send);
        // The control bytes are the last payload, so no chunk arrived after them.
        Assert.Equal(new byte[] { 0xD9, 0x11 }, Last(m, 1));
        // Progress never reached 3000, so the send stopped early.
        Assert.DoesNotContain("{\"i\":3000,", Bridge.Http("GET", "/api/progress"));
    }

    [Fact]
    public void SilentMachineAndBusyPortEndInAMessage() {
        Assert.Equal("{\"ok\":false,\"error\":\"La máquina no respondió en 127.0.0.2. ¿Está encendida y en la misma red?\"}", Bridge.Api("/api/ping", "{\"ip\":\"127.0.0.2\"}"));
        Assert.Contains("Sin respuesta de 127.0.0.2: reabriendo el socket UDP", Bridge.LogSinceStart());
        // An exclusive bind on UDP port 40200 holds that port, and the connector's ping error then
        // names it as busy.
        using (Socket other = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp)) { // otro programa en el 40200
            other.ExclusiveAddressUse = true; other.Bind(new IPEndPoint(IPAddress.Any, 40200));
            Assert.Contains("El puerto 40200 está ocupado", Bridge.Api("/api/ping", "{" + Ip + "}"));
        }
    }
}
