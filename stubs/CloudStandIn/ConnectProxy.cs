// Stand-in (test infrastructure, not product code): the HTTPS CONNECT proxy of the cloud
// stand-in. A client with HTTPS_PROXY set sends "CONNECT host:443"; for a host the stand-in
// plays, the tunnel is joined to the stand-in's own TLS listener, which answers with a
// certificate for that host signed by the stand-in's CA, so the product's https URLs reach it
// unchanged. Any other host is refused.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace CloudStandIn;

public sealed class ConnectProxy
{
    private readonly TcpListener _listener;
    private readonly int _tlsPort;
    private readonly ILogger _log;

    public ConnectProxy(int port, int tlsPort, ILogger log)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _tlsPort = tlsPort;
        _log = log;
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public void Start(CancellationToken stopping)
    {
        _listener.Start(128);
        stopping.Register(() => { try { _listener.Stop(); } catch { } });
        _ = Task.Run(async () =>
        {
            while (!stopping.IsCancellationRequested)
            {
                TcpClient client;
                try { client = await _listener.AcceptTcpClientAsync(stopping); }
                catch { break; }
                _ = Task.Run(() => HandleAsync(client, stopping));
            }
        });
    }

    private async Task HandleAsync(TcpClient client, CancellationToken stopping)
    {
        using (client)
        {
            try
            {
                var stream = client.GetStream();
                var (head, extra) = await ReadHeadAsync(stream, stopping);
                if (head == null) return;
                var requestLine = head.Split("\r\n")[0].Split(' ');
                // Only CONNECT is served. A general HTTP proxy would also forward plain requests,
                // but here they get 405.
                if (requestLine.Length < 3 || !requestLine[0].Equals("CONNECT", StringComparison.OrdinalIgnoreCase))
                {
                    await WriteAsync(stream, "HTTP/1.1 405 Method Not Allowed\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                    return;
                }
                string authority = requestLine[1];
                int colon = authority.LastIndexOf(':');
                string host = colon > 0 ? authority[..colon] : authority;
                if (!Hosts.IsServed(host))
                {
                    _log.LogWarning("Proxy refused CONNECT {Authority}: not a host the stand-in plays", authority);
                    var body = "CloudStandIn does not serve " + host;
                    await WriteAsync(stream, "HTTP/1.1 403 Forbidden\r\nContent-Type: text/plain\r\nContent-Length: " + Encoding.UTF8.GetByteCount(body) + "\r\nConnection: close\r\n\r\n" + body);
                    return;
                }
                using var upstream = new TcpClient();
                await upstream.ConnectAsync(IPAddress.Loopback, _tlsPort, stopping);
                var up = upstream.GetStream();
                await WriteAsync(stream, "HTTP/1.1 200 Connection Established\r\n\r\n");
                if (extra.Length > 0) await up.WriteAsync(extra, stopping);
                var a = stream.CopyToAsync(up, stopping);
                var b = up.CopyToAsync(stream, stopping);
                await Task.WhenAny(a, b);
            }
            catch (Exception ex) when (ex is IOException || ex is SocketException || ex is OperationCanceledException || ex is ObjectDisposedException)
            {
            }
            catch (Exception ex)
            {
                _log.LogWarning("Proxy connection failed: {Error}", ex.Message);
            }
        }
    }

    private static async Task<(string? head, byte[] extra)> ReadHeadAsync(NetworkStream stream, CancellationToken ct)
    {
        var buffer = new byte[16384];
        int filled = 0;
        while (filled < buffer.Length)
        {
            int read = await stream.ReadAsync(buffer.AsMemory(filled), ct);
            if (read == 0) return (null, Array.Empty<byte>());
            filled += read;
            for (int i = 3; i < filled; i++)
            {
                if (buffer[i - 3] == '\r' && buffer[i - 2] == '\n' && buffer[i - 1] == '\r' && buffer[i] == '\n')
                {
                    return (Encoding.ASCII.GetString(buffer, 0, i + 1), buffer[(i + 1)..filled]);
                }
            }
        }
        return (null, Array.Empty<byte>());
    }

    private static Task WriteAsync(NetworkStream stream, string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        return stream.WriteAsync(bytes, 0, bytes.Length);
    }
}
