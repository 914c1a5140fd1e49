using System.Text.Json;
using System.Text.Json.Serialization;

namespace GarbeRa.UpdateChecker;

[JsonSourceGenerationOptions(
    PropertyNameCaseInsensitive = true,
    WriteIndented = true,
    GenerationMode = JsonSourceGenerationMode.Metadata)]
[JsonSerializable(typeof(UpdateManifest))]
[JsonSerializable(typeof(CheckerSettings))]
[JsonSerializable(typeof(CheckerState))]
[JsonSerializable(typeof(PersistentAuthSession))]
internal sealed partial class CheckerJsonContext : JsonSerializerContext
{
}
