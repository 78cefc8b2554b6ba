/*
 * Checks the connector's HTTP surface with no machine involved: CORS and routing on the
 * page-facing endpoints, a second start in the same process, the rejection of malformed requests,
 * and the byte cipher, number decoding and JSON helpers. Every test here shares the one connector
 * that Bridge.Start launches.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Xunit;

public class BridgeTests {
    [Fact]
    public void ConsoleStartAnswersThePageAndGuardsTheRest() {
        Bridge.Start();
        string hello = Bridge.Http("GET", "/api/hello");
        Assert.StartsWith("HTTP/1.1 200 OK", hello);
        // The allow-origin header appears only for the page's origin; a request from another
        // origin still gets an answer, but without that header.
        Assert.Contains("Access-Control-Allow-Origin: " + Bridge.Page + "\r\n", hello);
        Assert.EndsWith("\"version\":\"1.2.2\"}", hello);
        Assert.DoesNotContain("Access-Control-Allow-Origin", Bridge.Http("GET", "/api/hello", null, "https://otro.example"));
        Assert.Contains("{\"i\":", Bridge.Http("GET", "/api/progress"));
        // A preflight OPTIONS gets 204 and the list of allowed methods.
        string pre = Bridge.Http("OPTIONS", "/api/send");
        Assert.StartsWith("HTTP/1.1 204 No Content", pre);
        Assert.Contains("Access-Control-Allow-Methods: GET, POST, OPTIONS", pre);
        Assert.Contains("Location: https://laserweb.example/laser/", Bridge.Http("GET", "/"));
        Assert.StartsWith("HTTP/1.1 404", Bridge.Http("GET", "/api/nada"));
        // A POST from a foreign origin is refused with 403 even though its body names a valid IP.
        Assert.StartsWith("HTTP/1.1 403", Bridge.Http("POST", "/api/ping", "{\"ip\":\"127.0.0.1\"}", "https://otro.example"));
        // Only log text written since the first Start is searched, so these lines must come from
        // this run's startup.
        string log = Bridge.LogSinceStart();
        Assert.Contains("Inicio 1.2.2", log);
        Assert.Contains("Escuchando en 127.0.0.1:8765", log);
    }

    [Fact]
    public void SecondStartLeavesTheRunningOne() {
        Bridge.Start();
        // A second Main in the same process, with the port already taken, must return within 5 s
        // instead of blocking, must not log a failure to open the port, and must leave the first
        // instance answering.
        Thread second = new Thread(() => Bridge.Main("--oculto", "--sin-instalar", "--consola")); second.IsBackground = true; second.Start();
        Assert.True(second.Join(5000));
        Assert.DoesNotContain("No se pudo abrir el puerto", Bridge.LogSinceStart());
        Assert.StartsWith("HTTP/1.1 200 OK", Bridge.Http("GET", "/api/hello"));
    }

    [Fact]
    public void BadRequestsAreRefused() {
        // An empty body and truncated JSON both fail parsing, so each gets the generic
        // invalid-request error.
        Assert.Equal("{\"ok\":false,\"error\":\"petición inválida\"}", Bridge.Api("/api/ping", ""));
        Assert.Equal("{\"ok\":false,\"error\":\"petición inválida\"}", Bridge.Api("/api/ping", "{\"ip\":"));
        // A well-formed body with a three-part address, or with no ip key at all, gets the IP
        // error instead.
        Assert.Equal("{\"ok\":false,\"error\":\"IP inválida\"}", Bridge.Api("/api/ping", "{\"ip\":\"127.0.0\"}"));
        Assert.Equal("{\"ok\":false,\"error\":\"IP inválida\"}", Bridge.Api("/api/ping", "{\"magic\":136}"));
    }

    [Fact]
    public void RuidaCipherAndNumbers() {
        // Unswz must undo Swz for all 256 byte values under each of four magics, including 0x00
        // and 0xFF.
        foreach (int m in new[] { 0x88, 0x11, 0x00, 0xFF })
            for (int b = 0; b < 256; b++) Assert.Equal(b, Ruida.Unswz(Ruida.Swz(b, m), m));
        // Dec35 reads five 7-bit digits from the given index, high digit first, as a signed 35-bit
        // value. Here 0x7F 0x7F 0x7F 0x70 0x30 from index 1 gives -2000, the same digits
        // RuidaMachine sends for -2000.
        Assert.Equal(-2000, Ruida.Dec35(new byte[] { 0, 0x7F, 0x7F, 0x7F, 0x70, 0x30 }, 1));
        // From index 0 the value is 0x24·16384 + 0x4F·128 + 0x40 = 589824 + 10112 + 64 = 600000.
        Assert.Equal(600000, Ruida.Dec35(new byte[] { 0, 0, 0x24, 0x4F, 0x40 }, 0));
    }

    [Fact]
    public void JsonReadsWhatThePageSends() {
        // Numbers parse as double (136 becomes 136.0 and -1.5e2 becomes -150.0), arrays as
        // List<object> and objects as Dictionary<string, object>, and the surrounding whitespace
        // is skipped.
        var d = (Dictionary<string, object>)Json.Parse(" {\"ip\": \"10.0.0.5\", \"magic\":136, \"urgent\":true, \"x\":null, \"chunks\":[[1,2],[]], \"s\":\"a\\\"b\\\\c\\nd\\u00e9\", \"o\":{\"k\":-1.5e2}} ");
        Assert.Equal("10.0.0.5", d["ip"]);
        Assert.Equal(136.0, d["magic"]);
        Assert.Equal(true, d["urgent"]);
        Assert.Null(d["x"]);
        var c = (List<object>)d["chunks"];
        Assert.Equal(new List<object> { 1.0, 2.0 }, c[0]);
        Assert.Empty((List<object>)c[1]);
        Assert.Equal("a\"b\\c\ndé", d["s"]);
        Assert.Equal(-150.0, ((Dictionary<string, object>)d["o"])["k"]);
        Assert.Equal("\"a\\\"b\\\\c\\u000a\\u0001é\"", Json.Esc("a\"b\\c\n\u0001é"));
    }
}
