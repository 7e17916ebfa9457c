using System.Text.Json.Serialization;

namespace SyneNix.Updater
{
    [JsonSerializable(typeof(UpdateInstaller.Journal))]
    internal sealed partial class UpdaterJson : JsonSerializerContext
    {
    }
}
