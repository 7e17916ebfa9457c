using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SyneNix.Core.Services.Security;

/// <summary>The OS refused the data-protection key — the saved secrets cannot be unlocked as of now.</summary>
public sealed class SecretStorageUnavailableException : IOException
{
    [SuppressMessage("Design", "CA1032:Implement standard exception constructors", Justification = "This module has a fixed, reviewed public API or constructor contract.")]
    public string Name { get; }

    /// <summary>
    /// The secret name goes into both Name and Message, and inner keeps the OS failure. Because
    /// this derives from IOException, existing IOException handlers also catch it.
    /// </summary>
    public SecretStorageUnavailableException(string name, Exception inner)
        : base($"Secret \"{name}\" is not readable on this device.", inner) => Name = name;
}
