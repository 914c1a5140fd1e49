extern alias core;
using System.Net.Http.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using CorePaths = core::GarbeRa.PluginPaths;
using CoreSharedState = core::GarbeRa.SharedState;
using RevitApplication = Autodesk.Revit.ApplicationServices.Application;

namespace GarbeRa.Tests.EndToEnd;

/// <summary>
/// A Revit session with the MCP listener started as the product starts it (MCPListenerCommand.StartMCP)
/// against the broker of the cloud stand-in (stubs/with-cloud.sh), signed in as the seed's alice,
/// with Debian's CPython laid out where PythonRunner.Init looks for it. Commands go in through the
/// broker's assistant endpoint (CLOUD_STANDIN_URL) and their responses come back from it.
/// </summary>
public sealed class McpSession : IDisposable
{
    private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(120) };
    private readonly TempCurrentDirectory _dir = new TempCurrentDirectory();

    public static string Url => Environment.GetEnvironmentVariable("CLOUD_STANDIN_URL")
        ?? throw new InvalidOperationException("Run the tests through stubs/with-cloud.sh (CLOUD_STANDIN_URL is not set).");
    public string SessionId => CorePaths.McpSessionId;
    public Document Doc { get; }

    public McpSession()
    {
        LayOutPython(core::CommandExecutor.AssemblyPaths.PythonHome);
        var app = new UIApplication(new RevitApplication());
        Doc = new Document(app.Application, Path.Combine(_dir.Path, "Tower.rvt"));
        app.ActiveUIDocument = new UIDocument(Doc);
        ApiThread.Application = app;

        var signIn = Http.PostAsJsonAsync("https://identitytoolkit.googleapis.com/v1/accounts:signInWithPassword?key=test",
            new { email = "alice@example.com", password = "alice-pass-1", returnSecureToken = true }).Result;
        var account = JObject.Parse(signIn.EnsureSuccessStatusCode().Content.ReadAsStringAsync().Result);
        // What CoreInitializer.ApplyAuthenticatedSessionFromLoader copies from the Loader.
        CoreSharedState.CurrentUserEmail = "alice@example.com";
        CoreSharedState.CurrentUserUid = (string)account["localId"];
        CoreSharedState.AuthToken = (string)account["idToken"];
        CoreSharedState.IsAuthenticated = true;
        core::GarbeRa.Services.WorkspaceManager.SetActiveWorkspace("uid-alice");

        core::MCPListenerCommand.StartMCP("alice@example.com");
        for (int i = 0; i < 150 && !IsRegistered(); i++) Thread.Sleep(100);
        if (!IsRegistered()) throw new TimeoutException("The listener did not register with the broker.");
    }

    /// <summary>PythonRunner.Init wants python310.dll, Lib and DLLs in the Python home: links to Debian's
    /// libpython3.11 (its multiarch folder differs between machines), stdlib and lib-dynload.</summary>
    private static void LayOutPython(string home)
    {
        string lib = Directory.GetDirectories("/usr/lib").Select(d => Path.Combine(d, "libpython3.11.so.1.0")).FirstOrDefault(File.Exists)
            ?? throw new FileNotFoundException("libpython3.11 is not installed (apt-get install libpython3.11 libpython3.11-stdlib).");
        Directory.CreateDirectory(home);
        File.CreateSymbolicLink(Path.Combine(home, "python310.dll"), lib);
        Directory.CreateSymbolicLink(Path.Combine(home, "Lib"), "/usr/lib/python3.11");
        Directory.CreateSymbolicLink(Path.Combine(home, "DLLs"), "/usr/lib/python3.11/lib-dynload");
        // On Linux ':' separates PythonEngine.PythonPath, so "C:\GarbeRa/python310/Lib" reaches Python
        // as "C" and "\GarbeRa/python310/Lib": that relative name must lead to the same folder.
        string root = Path.GetDirectoryName(home);
        Directory.CreateSymbolicLink(root.Substring(root.IndexOf(':') + 1), root);
    }

    public bool IsRegistered()
    {
        using var response = Http.GetAsync(Url + "/sessions/" + Uri.EscapeDataString(SessionId)).Result;
        return response.IsSuccessStatusCode && (bool)JObject.Parse(response.Content.ReadAsStringAsync().Result)["active"];
    }

    /// <summary>The assistant's side: queue an action for this session and wait for the task's first
    /// response (the broker's answer: status, task_id, response).</summary>
    public JObject Submit(string action, object parameters = null, object envelope = null, int timeout = 60)
    {
        var body = envelope == null ? new JObject() : JObject.FromObject(envelope);
        body["session_id"] = SessionId;
        body["action"] = action;
        body["parameters"] = parameters == null ? new JObject() : JObject.FromObject(parameters);
        return Post("/assistant/commands?timeout=" + timeout, body);
    }

    /// <summary>The task's response as the broker keeps it: {result, data, task_id, session_id, ...}.</summary>
    public JObject Run(string action, object parameters = null, object envelope = null) =>
        (JObject)Submit(action, parameters, envelope)["response"] ?? throw new TimeoutException(action + " got no response.");

    public static JObject Get(string path) => JObject.Parse(Http.GetStringAsync(Url + path).Result);

    public static JObject Post(string path, JObject body)
    {
        using var response = Http.PostAsync(Url + path, new StringContent(body.ToString(), System.Text.Encoding.UTF8, "application/json")).Result;
        return JObject.Parse(response.Content.ReadAsStringAsync().Result);
    }

    public static void PutDocument(string path, object document)
    {
        using var response = Http.PutAsJsonAsync(Url + "/admin/firestore/" + path, document).Result;
        response.EnsureSuccessStatusCode();
    }

    public void Dispose()
    {
        core::MCPListenerCommand.StopMCP();
        ApiThread.WaitForIdle(TimeSpan.FromSeconds(30));
        _dir.Dispose();
    }
}
