// Stand-in for the emulator's live editing bridge (the emulator is not served here): a TCP
// listener on 127.0.0.1 that reads one request per connection exactly as KernelLiveBridge writes
// it (magic 0x524D3634, version 3, a 0 byte, a length byte and the ASCII ROM hash, then 24
// big-endian words), checks the magic, version, hash text and word count, and answers with a
// big-endian u16 length and UTF-8 text: "ok", or an error text. Nothing is moved in any game.
#nullable enable
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Stubs;

public sealed class EmulatorBridgeHost : IDisposable
{
    private readonly TcpListener listener;
    private readonly string romHash;
    private readonly CancellationTokenSource stop = new();
    private readonly Task loop;

    /// <summary>The words of each accepted request, in arrival order.</summary>
    public List<int[]> Requests { get; } = [];

    /// <summary>Listens on the given port; port 0 takes a free one (see Port). romHash is the loaded ROM's SHA-256 in hex.</summary>
    public EmulatorBridgeHost(int port, string romHash)
    {
        this.romHash = romHash;
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        loop = Task.Run(Serve);
    }

    public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

    private async Task Serve()
    {
        while (!stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(stop.Token); }
            catch (Exception) { return; }
            using (client)
            {
                var stream = client.GetStream();
                string reply;
                try { reply = await Answer(stream); }
                catch (EndOfStreamException) { reply = "malformed request: too short"; }
                catch (IOException) { continue; }
                byte[] text = Encoding.UTF8.GetBytes(reply), prefix = new byte[2];
                BinaryPrimitives.WriteUInt16BigEndian(prefix, (ushort)text.Length);
                try { await stream.WriteAsync(prefix); await stream.WriteAsync(text); } catch (IOException) { }
            }
        }
    }

    private async Task<string> Answer(NetworkStream stream)
    {
        var header = new byte[10];
        await stream.ReadExactlyAsync(header);
        if (BinaryPrimitives.ReadInt32BigEndian(header) != 0x524D3634) return "malformed request: bad magic";
        if (BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(4)) != 3) return "unsupported request version";
        if (header[8] != 0) return "malformed request: bad hash length";
        var hash = new byte[header[9]];
        await stream.ReadExactlyAsync(hash);
        string text = Encoding.ASCII.GetString(hash);
        if (text.Length != 64 || !text.All(Uri.IsHexDigit)) return "malformed request: bad rom hash";
        if (!text.Equals(romHash, StringComparison.OrdinalIgnoreCase)) return "open the matching rom first";
        // A request with fewer than 24 words ends the stream early and is answered as too short.
        var words = new byte[24 * 4];
        await stream.ReadExactlyAsync(words);
        var request = new int[24];
        for (int i = 0; i < 24; i++) request[i] = BinaryPrimitives.ReadInt32BigEndian(words.AsSpan(i * 4));
        lock (Requests) Requests.Add(request);
        return "ok";
    }

    public void Dispose()
    {
        stop.Cancel();
        listener.Stop();
        try { loop.Wait(TimeSpan.FromSeconds(2)); } catch (AggregateException) { }
        stop.Dispose();
    }
}
