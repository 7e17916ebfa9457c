/*
 * Java runtime package types; Jre is the default (zero) value.
 */
namespace SyneNix.Core.Models.Java;

public enum JavaRuntimePackageType
{
    Jre,
    Jdk,
}
