/*
 * Hosts an embedded CPython runtime through pythonnet and runs script text inside Revit with the
 * current document in scope. Init must run before Run, since Run takes the GIL; it points
 * pythonnet at the bundled interpreter, sets the module search path built by GetRuntimePythonPaths
 * and the Tcl/Tk folders, then starts the engine. Run builds a fresh scope per call, injects Revit
 * objects and paths, wraps the caller's code in a try block, and reads back two Python variables
 * to form a message and a data dictionary.
 */
using System;
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Python.Runtime;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;

public static class PythonRunner
{
    /// <summary>
    /// Set only after PythonEngine.Initialize returns, so a failed start leaves it false and a
    /// later Init call tries again.
    /// </summary>
    private static bool _initialized = false;

    public static void Init(string pythonHomePath)
    {
        if (_initialized)
            return;

        Runtime.PythonDLL = Path.Combine(pythonHomePath, "python310.dll");
        PythonEngine.PythonHome = pythonHomePath;

        // Path.PathSeparator is ';' on Windows, so the entries join as "home;home\Lib;...".
        char sep = Path.PathSeparator;

        PythonEngine.PythonPath = string.Join(sep.ToString(), GetRuntimePythonPaths(pythonHomePath));

        // Point Tcl and Tk to the local python310 folder.
        Environment.SetEnvironmentVariable("TCL_LIBRARY", Path.Combine(pythonHomePath, "tcl", "tcl8.6"));
        Environment.SetEnvironmentVariable("TK_LIBRARY", Path.Combine(pythonHomePath, "tcl", "tk8.6"));

        // Runtime.PythonDLL and PythonHome are set above because pythonnet reads them when the
        // engine starts.
        PythonEngine.Initialize();
        _initialized = true;
    }

    /// <summary>
    /// Lazy and in a fixed order, so each enumeration rereads the properties;
    /// PluginPaths.PythonScripts follows whichever workspace is active at that moment.
    /// </summary>
    private static IEnumerable<string> GetRuntimePythonPaths(string pythonHomePath)
    {
        yield return pythonHomePath;
        yield return Path.Combine(pythonHomePath, "Lib");
        yield return Path.Combine(pythonHomePath, "DLLs");
        yield return CommandExecutor.AssemblyPaths.PythonScripts;
        yield return Path.Combine(CommandExecutor.AssemblyPaths.PythonScripts, "Human");
        yield return GarbeRa.PluginPaths.PythonScripts;
        yield return GarbeRa.PluginPaths.PythonScriptsRoot;
        yield return Path.Combine(GarbeRa.PluginPaths.PluginFolder, "PythonScripts");
    }

    public static (string message, Dictionary<string, object> returnData) Run(
        string pythonCode,
        object parameters,
        Autodesk.Revit.UI.UIDocument uidoc,
        Autodesk.Revit.DB.Document doc)
    {
        // Default return values
        string message = "No result.";
        // Replaced wholesale when the script returns a data object, which is why success is added
        // only after parsing.
        var returnData = new Dictionary<string, object>();

        try
        {
            using (Py.GIL())
            {
                using (var scope = Py.CreateScope())
                {
                    // Provide Revit context
                    scope.Set("doc", doc.ToPython());
                    scope.Set("uidoc", uidoc.ToPython());
                    // params reaches Python as a JSON string, not an object; scripts call
                    // json.loads(params) to use it.
                    scope.Set("params", JsonConvert.SerializeObject(parameters));
                    scope.Set("main_path", CommandExecutor.AssemblyPaths.PythonScripts);
                    // Rebuilt on every call; the setup script below inserts each entry not yet in
                    // sys.path at index 0, so among newly added entries the last one yielded ends
                    // up first.
                    scope.Set("_garbera_python_paths", JsonConvert.SerializeObject(GetRuntimePythonPaths(CommandExecutor.AssemblyPaths.PythonHome)));
                    scope.Set("_garbera_tcl_library", Path.Combine(CommandExecutor.AssemblyPaths.PythonHome, "tcl", "tcl8.6"));
                    scope.Set("_garbera_tk_library", Path.Combine(CommandExecutor.AssemblyPaths.PythonHome, "tcl", "tk8.6"));

                    // Prepare result placeholder
                    scope.Exec(@"
import json
import os
import sys
import traceback
os.environ['TCL_LIBRARY'] = _garbera_tcl_library
os.environ['TK_LIBRARY'] = _garbera_tk_library
for _path in json.loads(_garbera_python_paths):
    if _path and _path not in sys.path:
        sys.path.insert(0, _path)
_execution_success = False
result_json = json.dumps({'result': 'Not executed.', 'data': {}})
");

                    // Full Python script execution
                    string wrappedScript = @"
try:
    " + pythonCode.Replace("\n", "\n    ") + @"
    _execution_success = True
except Exception as e:
    _execution_success = False
    result_json = json.dumps({
        'result': 'Python execution error: ' + str(e),
        'data': {'trace': traceback.format_exc(), 'error': str(e)}
    })
";

                    // The caller's code is nested under try: by indenting each line four spaces,
                    // e.g. "a=1\nb=2" becomes "    a=1\n    b=2"; a syntax error, or a
                    // BaseException such as SystemExit that except Exception misses, makes Exec
                    // throw into this catch.
                    try
                    {
                        scope.Exec(wrappedScript);
                    }
                    catch (Exception outerEx)
                    {
                        message = "Python scope execution error: " + outerEx.Message;
                        returnData["trace"] = outerEx.StackTrace;
                        returnData["error"] = "scope_execution_failed";
                        // On this path returnData carries trace and error but no success key.
                        return (message, returnData);
                    }


                    // Python's str(True) is "True", so anything other than the boolean True counts
                    // as failure.
                    bool wasSuccess = scope.Get("_execution_success")?.ToString() == "True";
                    // result_json starts as {'result': 'Not executed.', 'data': {}} from the setup
                    // script, so a script that never assigns it still yields JSON here.
                    string raw = scope.Get("result_json")?.ToString();

                    if (!wasSuccess)
                    {
                        // Python executed, but internal script logic raised exception
                        if (!string.IsNullOrWhiteSpace(raw) && raw.Trim().StartsWith("{"))
                        {
                            // Malformed JSON here, or a 'data' value that is not an object in
                            // ToObject, throws into the outer catch.
                            var parsedResult = JObject.Parse(raw);
                            message = parsedResult["result"]?.ToString() ?? "Python execution failed.";
                            var dataToken = parsedResult["data"];
                            if (dataToken != null && dataToken.Type != JTokenType.Null)
                            {
                                // The Python error branch puts trace and error in data; success is
                                // then added beside them.
                                returnData = dataToken.ToObject<Dictionary<string, object>>();
                            }
                        }
                        else
                        {
                            message = "Python execution failed with no error details.";
                        }

                        returnData["success"] = false;
                    }
                    else
                    {
                        // Python script executed cleanly
                        if (string.IsNullOrWhiteSpace(raw) || !raw.Trim().StartsWith("{"))
                        {
                            // Reached only if the script assigned result_json something that is
                            // not a JSON object string, since the setup default starts with "{".
                            message = "Execution completed (no result_json set).";
                            returnData["raw"] = raw;
                        }
                        else
                        {
                            // Worked case: a script that sets nothing parses the untouched
                            // default, giving message "Not executed." and returnData {"success":
                            // true}.
                            var parsedResult = JObject.Parse(raw);
                            message = parsedResult["result"]?.ToString() ?? "Execution completed.";
                            var dataToken = parsedResult["data"];
                            if (dataToken != null && dataToken.Type != JTokenType.Null)
                            {
                                returnData = dataToken.ToObject<Dictionary<string, object>>();
                            }
                        }

                        returnData["success"] = true;
                    }


                }
            }

            // Cleanup memory to prevent COM errors in Revit
            System.GC.Collect();
            System.GC.WaitForPendingFinalizers();
        }

       
        catch (System.Exception ex)
        {
            // Python crashed >> Dynamo style failure
            message = "PythonRunner outer exception: " + ex.Message;
            returnData["trace"] = ex.StackTrace;
            returnData["error"] = "outer_exception";
            returnData["success"] = false;
        }

        return (message, returnData);
    }

}
