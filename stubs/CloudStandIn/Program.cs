// Stand-in (test infrastructure, not product code): one process playing every server the product
// talks to, with in-memory state seeded from seed.json beside it.
//  - an HTTPS CONNECT proxy on 127.0.0.1 (HTTPS_PROXY) whose tunnels end at a TLS listener that
//    presents a certificate for each requested host, signed by a CA written to <state>/ca.pem;
//    requests are routed by Host: sign-in (identitytoolkit, securetoken), the backend API on every
//    backend host the code names, Firestore REST reads, Storage downloads;
//  - the session broker on https://127.0.0.1:51234 with a self-signed certificate written where
//    the product's HttpClientFactory pins it;
//  - a plain-http admin port (broker routes, the assistant's endpoint and test-only controls).
// Options (or CLOUD_STANDIN_* variables): --seed, --state-dir, --proxy-port (51200),
// --admin-port (51201), --ready-file. Port 0 picks a free port; the ready file (KEY=value lines)
// names what was chosen. SIGTERM stops it.
using System.Net;
using System.Net.Sockets;
using CloudStandIn;

string Option(string name, string fallback)
{
    int i = Array.IndexOf(args, "--" + name);
    if (i >= 0 && i + 1 < args.Length) return args[i + 1];
    string? env = Environment.GetEnvironmentVariable("CLOUD_STANDIN_" + name.Replace('-', '_').ToUpperInvariant());
    return string.IsNullOrEmpty(env) ? fallback : env;
}

static int FreePort()
{
    var probe = new TcpListener(IPAddress.Loopback, 0);
    probe.Start();
    int port = ((IPEndPoint)probe.LocalEndpoint).Port;
    probe.Stop();
    return port;
}

string seedPath = Path.GetFullPath(Option("seed", Path.Combine(AppContext.BaseDirectory, "seed.json")));
string stateDir = Path.GetFullPath(Option("state-dir", Path.Combine(Path.GetTempPath(), "cloudstandin-" + Environment.ProcessId)));
int proxyPort = int.Parse(Option("proxy-port", "51200"));
int adminPort = int.Parse(Option("admin-port", "51201"));
const int brokerPort = 51234; // the product's broker address
string readyFile = Option("ready-file", Path.Combine(stateDir, "ready.env"));
if (adminPort == 0) adminPort = FreePort();
int tlsPort = FreePort();

Directory.CreateDirectory(stateDir);
var certs = new Certificates();
string caPath = Path.Combine(stateDir, "ca.pem");
File.WriteAllText(caPath, certs.CaPem);
// The CA alone, and the CA after the machine's own roots (for clients that also reach package
// registries directly through NO_PROXY, e.g. a restore inside the wrapped command).
string systemRoots = Environment.GetEnvironmentVariable("SSL_CERT_FILE") is { Length: > 0 } f && File.Exists(f) ? f : "/etc/ssl/certs/ca-certificates.crt";
string bundlePath = Path.Combine(stateDir, "ca-bundle.pem");
File.WriteAllText(bundlePath, (File.Exists(systemRoots) ? File.ReadAllText(systemRoots).TrimEnd() + "\n" : "") + certs.CaPem);
string pinPath = Certificates.BrokerPinPath;
Directory.CreateDirectory(Path.GetDirectoryName(pinPath)!);
File.WriteAllText(pinPath, certs.Broker.ExportCertificatePem() + "\n");

var state = new CloudState(seedPath);
var signIn = new SignInEndpoints(state);
var backend = new BackendEndpoints(state);
var firestore = new FirestoreEndpoints(state);
var storage = new StorageEndpoints(state);
var broker = new BrokerEndpoints();
var admin = new AdminEndpoints(state);

var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = Array.Empty<string>(), ContentRootPath = AppContext.BaseDirectory });
builder.Logging.ClearProviders();
builder.Logging.AddSimpleConsole(o => { o.SingleLine = true; o.TimestampFormat = "HH:mm:ss "; });
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.Logging.AddFilter("CloudStandIn", LogLevel.Information);
builder.WebHost.ConfigureKestrel(k =>
{
    k.AddServerHeader = false;
    k.Listen(IPAddress.Loopback, adminPort);
    k.Listen(IPAddress.Loopback, brokerPort, lo => lo.UseHttps(certs.Broker));
    k.Listen(IPAddress.Loopback, tlsPort, lo => lo.UseHttps(h => h.ServerCertificateSelector = (_, name) => certs.ForHost(name)));
});
var app = builder.Build();
var log = app.Services.GetRequiredService<ILoggerFactory>().CreateLogger("CloudStandIn");

app.Run(async ctx =>
{
    string host = ctx.Request.Host.Host.Trim().TrimEnd('.').ToLowerInvariant();
    int localPort = ctx.Connection.LocalPort;
    try
    {
        if (host is "127.0.0.1" or "localhost" or "[::1]" or "::1" && (localPort == brokerPort || localPort == adminPort))
        {
            if (localPort == adminPort && await admin.TryHandle(ctx)) return;
            if (await broker.TryHandle(ctx)) return;
            await Http.Json(ctx, 404, new System.Text.Json.Nodes.JsonObject { ["error"] = "not_found", ["message"] = "No such broker endpoint." });
            return;
        }
        switch (host)
        {
            case Hosts.IdentityToolkit: await signIn.IdentityToolkit(ctx); return;
            case Hosts.SecureToken: await signIn.SecureToken(ctx); return;
            case Hosts.Firestore: await firestore.Handle(ctx); return;
            case Hosts.Storage: await storage.Handle(ctx); return;
        }
        if (Hosts.Backend.Contains(host)) { await backend.Handle(ctx); return; }
        await Http.Json(ctx, 404, new System.Text.Json.Nodes.JsonObject { ["error"] = new System.Text.Json.Nodes.JsonObject { ["code"] = 404, ["message"] = "CloudStandIn serves no host '" + host + "'." } });
    }
    catch (Exception ex) when (!ctx.Response.HasStarted)
    {
        log.LogError(ex, "{Method} {Host}{Path} failed", ctx.Request.Method, host, ctx.Request.Path);
        await Http.Json(ctx, 500, new System.Text.Json.Nodes.JsonObject { ["error"] = new System.Text.Json.Nodes.JsonObject { ["code"] = "INTERNAL", ["message"] = "Stand-in error: " + ex.Message } });
    }
});

await app.StartAsync();
var lifetime = app.Services.GetRequiredService<IHostApplicationLifetime>();
var proxy = new ConnectProxy(proxyPort, tlsPort, log);
proxy.Start(lifetime.ApplicationStopping);

string ready =
    "CLOUD_STANDIN_PROXY_PORT=" + proxy.Port + "\n" +
    "CLOUD_STANDIN_URL=http://127.0.0.1:" + adminPort + "\n" +
    "CLOUD_STANDIN_CA=" + caPath + "\n" +
    "CLOUD_STANDIN_CA_BUNDLE=" + bundlePath + "\n" +
    "CLOUD_STANDIN_BROKER_CERT=" + pinPath + "\n";
Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(readyFile))!);
File.WriteAllText(readyFile + ".tmp", ready);
File.Move(readyFile + ".tmp", readyFile, true);
Console.WriteLine("CloudStandIn ready: proxy=http://127.0.0.1:" + proxy.Port + " admin=http://127.0.0.1:" + adminPort +
    " broker=https://127.0.0.1:" + brokerPort + " ca=" + caPath + " broker-cert=" + pinPath + " seed=" + seedPath);

await app.WaitForShutdownAsync();
