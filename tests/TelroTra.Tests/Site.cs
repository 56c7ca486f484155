using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Xunit;

// The tests share Config.Folder, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TelroTra.Tests
{
    /// <summary>
    /// A small fake of the website on 127.0.0.1: every request is recorded and answered by the
    /// test's own function. Config.Folder is moved to a temporary folder for the whole run.
    /// </summary>
    sealed class Site : IDisposable
    {
        /// <summary>Runs as the test assembly loads, before any test reads Config.Folder.</summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Isolate()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME",
                Path.Combine(Path.GetTempPath(), "telrotra-tests-" + Guid.NewGuid().ToString("N")));
        }

        readonly HttpListener listener = new HttpListener();
        public readonly string Url = "http://127.0.0.1:" + FreePort();
        public readonly List<HttpListenerRequest> Asked = new List<HttpListenerRequest>();
        public readonly List<string> Bodies = new List<string>();

        public Site(Func<HttpListenerRequest, string, (int, byte[])> answer)
        {
            listener.Prefixes.Add(Url + "/");
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = await listener.GetContextAsync(); } catch (Exception) { return; }
                    var body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
                    lock (Asked) { Asked.Add(ctx.Request); Bodies.Add(body); }
                    var (status, bytes) = answer(ctx.Request, body);
                    ctx.Response.StatusCode = status;
                    ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    ctx.Response.Close();
                }
            });
        }

        public static (int, byte[]) Text(int status, string text) => (status, Encoding.UTF8.GetBytes(text));

        public Config NewConfig(string token = "tok") => new Config { Server = Url, Token = token };

        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public void Dispose() { listener.Close(); }

        /// <summary>
        /// The feed's fake: accepts one WebSocket on a TcpListener, doing the handshake itself,
        /// sends one text message and then keeps the connection open. Returns the request's head.
        /// </summary>
        public static async Task<string> Feed(TcpListener tcp, string message)
        {
            var client = await tcp.AcceptTcpClientAsync();
            var stream = client.GetStream();
            var head = new StringBuilder();
            while (!head.ToString().EndsWith("\r\n\r\n")) head.Append((char)stream.ReadByte());
            var key = System.Text.RegularExpressions.Regex.Match(head.ToString(), @"Sec-WebSocket-Key:\s*(\S+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Groups[1].Value;
            string accept;
            using (var sha = SHA1.Create())
                accept = Convert.ToBase64String(sha.ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            var reply = Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n");
            stream.Write(reply, 0, reply.Length);
            var payload = Encoding.UTF8.GetBytes(message);
            stream.Write(new byte[] { 0x81, (byte)payload.Length }, 0, 2);
            stream.Write(payload, 0, payload.Length);
            return head.ToString();
        }
    }
}

namespace System.Runtime.CompilerServices
{
    // Not in .NET Framework 4.8; the compiler needs only its name.
    [AttributeUsage(AttributeTargets.Method)]
    sealed class ModuleInitializerAttribute : Attribute { }
}
