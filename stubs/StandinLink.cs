// The stand-ins' own loopback link (no real package) for Photon's and Agora's: players meet on 127.0.0.1 at
// STANDIN_PORT, the first listens; a message is items whose first names its channel; with no peer it is dropped.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Standins;

public sealed class Link : IDisposable
{
    private static Link shared;
    private readonly int port;
    private readonly ConcurrentDictionary<string, ConcurrentQueue<object[]>> inbox = new ConcurrentDictionary<string, ConcurrentQueue<object[]>>();
    private TcpListener listener;
    private TcpClient peer;
    private BinaryWriter writer;
    private volatile bool disposed;

    public static Link Shared => shared ??= new Link(int.Parse(Environment.GetEnvironmentVariable("STANDIN_PORT") ?? "5055"));

    public Link(int port)
    {
        this.port = port;
        new Thread(Run) { IsBackground = true }.Start();
    }

    public bool Connected => writer != null;

    // How many peers this link has met, so that a player can greet each new one.
    public int Connections { get; private set; }

    public void Send(params object[] message)
    {
        lock (inbox)
        {
            try
            {
                if (writer == null)
                    return;
                writer.Write(message.Length);
                foreach (var item in message)
                {
                    switch (item)
                    {
                        case int i: writer.Write('i'); writer.Write(i); break;
                        case float f: writer.Write('f'); writer.Write(f); break;
                        case string s: writer.Write('s'); writer.Write(s); break;
                        default: writer.Write('b'); writer.Write(((byte[])item).Length); writer.Write((byte[])item); break;
                    }
                }
                writer.Flush();
            }
            catch (IOException)
            {
            }
        }
    }

    public bool TryReceive(string channel, out object[] message) => Box(channel).TryDequeue(out message);

    public void Dispose()
    {
        disposed = true;
        listener?.Stop();
        peer?.Dispose();
    }

    private ConcurrentQueue<object[]> Box(string channel) => inbox.GetOrAdd(channel, _ => new ConcurrentQueue<object[]>());

    private void Run()
    {
        while (!disposed)
        {
            TcpClient client = null;
            try
            {
                client = listener?.AcceptTcpClient() ?? Meet();
                lock (inbox)
                {
                    peer = client;
                    writer = new BinaryWriter(client.GetStream());
                    Connections++;
                }
                var reader = new BinaryReader(client.GetStream());
                while (true)
                {
                    var message = new object[reader.ReadInt32()];
                    for (int i = 0; i < message.Length; i++)
                        message[i] = reader.ReadChar() switch
                        {
                            'i' => reader.ReadInt32(),
                            'f' => reader.ReadSingle(),
                            's' => reader.ReadString(),
                            _ => reader.ReadBytes(reader.ReadInt32()),
                        };
                    Box((string)message[0]).Enqueue(message);
                }
            }
            catch (Exception)
            {
                Thread.Sleep(50);
            }
            lock (inbox)
                if (peer == client)
                    writer = null;
            client?.Dispose();
        }
    }

    private TcpClient Meet()
    {
        try
        {
            var client = new TcpClient();
            client.Connect(IPAddress.Loopback, port);
            return client;
        }
        catch (SocketException)
        {
            var l = new TcpListener(IPAddress.Loopback, port);
            l.Start();
            return (listener = l).AcceptTcpClient();
        }
    }

}
