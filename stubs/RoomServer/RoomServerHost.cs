// The room-server stand-in as a class: Kestrel on a loopback port with one WebSocket endpoint per
// room path (ws://127.0.0.1:PORT/room/NAME/, query string ignored). Tests start it in-process.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace IxsaRa.RoomServer
{
    public sealed class RoomServerHost : IDisposable
    {
        readonly WebApplication app;
        readonly object sync = new object();
        readonly Dictionary<string, Room> rooms = new Dictionary<string, Room>();
        readonly Stopwatch clock = Stopwatch.StartNew();
        readonly Timer timeTimer;
        uint nextObjectId = 1;
        ushort nextClientId = 1;

        public int Port { get; }
        /// <summary>The default room: ws://127.0.0.1:PORT/room/main/.</summary>
        public string Url => RoomUrl("main");
        /// <summary>The server's clock in seconds, sent to the clients as the room time.</summary>
        public double Now => clock.Elapsed.TotalSeconds;
        /// <summary>Prints connects, disconnects and dropped frames.</summary>
        public bool Verbose { get; set; }

        /// <summary>Cancelled when the host is asked to stop (SIGTERM).</summary>
        public CancellationToken Stopping => app.Lifetime.ApplicationStopping;

        public string RoomUrl(string room) => "ws://127.0.0.1:" + Port + "/room/" + room + "/";

        public static RoomServerHost Start(int port) => new RoomServerHost(port);

        RoomServerHost(int port)
        {
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.UseKestrel(o => o.Listen(IPAddress.Loopback, port));
            app = builder.Build();
            app.UseWebSockets();
            app.Run(Serve);
            // Run outside the caller's SynchronizationContext (a test's player context would never run
            // Kestrel's continuations while this thread waits).
            Task.Run(() => app.StartAsync()).GetAwaiter().GetResult();
            string address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
            Port = new Uri(address).Port;
            timeTimer = new Timer(_ => SendTime(), null, 1000, 1000);
        }

        internal uint TakeIds(byte count)
        {
            uint start = nextObjectId;
            nextObjectId += count;
            return start;
        }

        void Log(string text)
        {
            if (Verbose) Console.WriteLine("[room server] " + text);
        }

        void SendTime()
        {
            byte[] frame = new WireWriter(Command.Time).Double(Now).ToArray();
            lock (sync)
                foreach (var room in rooms.Values)
                    foreach (var c in room.clients) c.Send(frame);
        }

        async Task Serve(HttpContext context)
        {
            if (!context.WebSockets.IsWebSocketRequest)
            {
                context.Response.StatusCode = 404;
                return;
            }
            string roomName = context.Request.Path.Value?.Trim('/') ?? "";
            WebSocket socket = await context.WebSockets.AcceptWebSocketAsync();
            ClientConnection client;
            Room room;
            lock (sync)
            {
                if (!rooms.TryGetValue(roomName, out room)) rooms[roomName] = room = new Room(roomName, this);
                client = new ClientConnection(nextClientId++, socket);
                room.Join(client);
            }
            Log("client " + client.id + " joined '" + roomName + "'");
            Task sending = client.RunSender();
            try
            {
                var buffer = new byte[16384];
                var message = new System.IO.MemoryStream();
                while (true)
                {
                    WebSocketReceiveResult result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close) break;
                    message.Write(buffer, 0, result.Count);
                    if (!result.EndOfMessage) continue;
                    byte[] frame = message.ToArray();
                    message.SetLength(0);
                    lock (sync)
                    {
                        try { room.Handle(client, frame); }
                        catch (Exception e) { Log("dropped frame from client " + client.id + ": " + e.Message); }
                    }
                }
            }
            // A reset connection or one cut off by shutdown (its context may already be disposed).
            catch (Exception e) { Log("client " + client.id + " connection ended: " + e.GetType().Name); }
            finally
            {
                lock (sync) room.Leave(client);
                Log("client " + client.id + " left '" + roomName + "'");
                client.Stop();
                try { await sending; } catch (Exception) { }
                try
                {
                    if (socket.State == WebSocketState.CloseReceived)
                        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                }
                catch (Exception) { }
            }
        }

        /// <summary>Drops every connection of this server at once (as a crashed or restarted server would).</summary>
        public void DropAllClients()
        {
            List<ClientConnection> all;
            lock (sync) all = rooms.Values.SelectMany(r => r.clients).ToList();
            foreach (var c in all) c.Abort();
        }

        public void Dispose()
        {
            timeTimer.Dispose();
            DropAllClients();
            // Shutting down a stand-in server does not fail its caller: errors of connections being cut
            // off are only logged.
            try { Task.Run(async () => { await app.StopAsync(); await app.DisposeAsync(); }).GetAwaiter().GetResult(); }
            catch (Exception e) { Log("shutdown: " + e.Message); }
        }
    }

    /// <summary>One client socket; frames go out in order through a queue drained by one sender task.</summary>
    sealed class ClientConnection
    {
        public readonly ushort id;
        readonly WebSocket socket;
        readonly Channel<byte[]> outgoing = Channel.CreateUnbounded<byte[]>(new UnboundedChannelOptions { SingleReader = true });

        public ClientConnection(ushort id, WebSocket socket) { this.id = id; this.socket = socket; }

        public void Send(byte[] frame) => outgoing.Writer.TryWrite(frame);

        public async Task RunSender()
        {
            await foreach (byte[] frame in outgoing.Reader.ReadAllAsync())
            {
                if (socket.State != WebSocketState.Open) break;
                try { await socket.SendAsync(new ArraySegment<byte>(frame), WebSocketMessageType.Binary, true, CancellationToken.None); }
                catch (Exception) { break; }
            }
        }

        public void Stop() => outgoing.Writer.TryComplete();

        public void Abort()
        {
            Stop();
            // The request may have ended meanwhile; its socket is then gone already.
            try { socket.Abort(); } catch (Exception e) when (e is ObjectDisposedException || e is NullReferenceException) { }
        }
    }
}
