using System.Text.Json.Serialization;

namespace SyneNix.Updater
{
    [JsonSerializable(typeof(global::UpdateInstaller.Journal))]
    internal sealed partial class UpdaterJson : JsonSerializerContext
    {
    }
}
