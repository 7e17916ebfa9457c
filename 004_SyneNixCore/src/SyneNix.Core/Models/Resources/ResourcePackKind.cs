/*
 * Resource pack kinds, serialized as names; renaming a member breaks stored JSON.
 */
using System.Text.Json.Serialization;

namespace SyneNix.Core.Models.Resources;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ResourcePackKind
{
    Theme,
    Localization,
    Layout,
    Legal,
    Policy,
}
