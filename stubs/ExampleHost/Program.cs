// Example host (stand-in for Revit starting an add-in): reads a .addin manifest, loads the assembly
// it names, creates its IExternalApplication, calls OnStartup with the stand-in UIControlledApplication,
// raises ApplicationInitialized, lets the stand-in API thread run external events, calls OnShutdown.
// Usage: ExampleHost [path/to/GarbeRa.addin] [--seconds N]   (TaskDialogs answer from standard input)
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.UI;

// Takes the manifest path from the arguments or else the first default path that exists, and
// prints, instead of passing on, what each add-in call throws.
string addinPath = null;
int seconds = 5;
for (int i = 0; i < args.Length; i++)
{
    if (args[i] == "--seconds" && i + 1 < args.Length) seconds = int.Parse(args[++i]);
    else addinPath = args[i];
}
addinPath ??= new[]
{
    Path.Combine("GarbeRa.Loader", "bin", "Debug", "net48", "GarbeRa.addin"),
    Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "GarbeRa.Loader", "bin", "Debug", "net48", "GarbeRa.addin")
}.FirstOrDefault(File.Exists) ?? "GarbeRa.addin";
addinPath = Path.GetFullPath(addinPath);

// Only the first AddIn entry of Type Application is loaded, unlike Revit, which loads every AddIn
// entry in a manifest.
var addIn = XDocument.Load(addinPath).Descendants("AddIn").First(a => (string)a.Attribute("Type") == "Application");
string assemblyPath = Path.Combine(Path.GetDirectoryName(addinPath), (string)addIn.Element("Assembly"));
string className = (string)addIn.Element("FullClassName");
Console.WriteLine($"[host] manifest {addinPath}: {className} in {assemblyPath}");

var assembly = Assembly.LoadFrom(assemblyPath);
var externalApp = (IExternalApplication)Activator.CreateInstance(assembly.GetType(className, throwOnError: true));
var uiApp = new UIControlledApplication();

Run("OnStartup", () => externalApp.OnStartup(uiApp));
PrintRibbon();
Run("ApplicationInitialized", () => { uiApp.ControlledApplication.RaiseApplicationInitialized(); return null; });

Console.WriteLine($"[host] running external events for {seconds} s");
Thread.Sleep(TimeSpan.FromSeconds(seconds));
Console.WriteLine($"[host] API thread idle: {ApiThread.WaitForIdle(TimeSpan.FromSeconds(10))}");
PrintRibbon();

Run("OnShutdown", () => externalApp.OnShutdown(uiApp));

void Run(string step, Func<Result?> call)
{
    try
    {
        var result = call();
        Console.WriteLine($"[host] {step}: {(result.HasValue ? result.ToString() : "done")}");
    }
    catch (Exception ex)
    {
        Console.WriteLine($"[host] {step} threw {ex.GetType().Name}: {ex.Message}");
    }
}

void PrintRibbon()
{
    Console.WriteLine($"[host] ribbon tabs: {uiApp.Tabs.Count}");
    foreach (var tab in uiApp.Tabs)
        foreach (var panel in uiApp.GetRibbonPanels(tab))
            foreach (var item in panel.GetItems())
                Console.WriteLine($"[host]   {tab} / {panel.Name} / {item.Name} \"{item.ItemText}\" -> {(item as PushButton)?.ClassName}");
}
