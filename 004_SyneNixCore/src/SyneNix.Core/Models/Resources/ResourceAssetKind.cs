/*
 * Resource asset kinds, serialized by name, so renaming a member changes the JSON.
 */
using System.Text.Json.Serialization;

namespace SyneNix.Core.Models.Resources;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ResourceAssetKind
{
    Image,
    Icon,
    Font,
    Document,
    Binary,
}
