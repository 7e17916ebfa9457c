/*
 * Parses, checks and verifies a signed version-2 launcher update manifest. Parse accepts at most
 * 64 KiB of JSON and rejects duplicate keys, a wrong schema, product, channel or platform, a bad
 * version order, date window, URL, size, hash, key id or signature encoding. It returns either a
 * record, or null with an error code in problem. Verify then checks an RSA signature over the
 * pipe-joined Statement string, using the key that KeyId selects from the trusted map, followed by
 * channel, platform and time checks. Signer and verifier must build Statement identically, so its
 * field order and formatting are part of the signed format.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using SyneNix.Core.Updates;
namespace SyneNix.Infrastructure.Security.Updates;
public sealed partial record UpdateManifestV2(
    string Channel, string Platform, LauncherSemVer Version, LauncherSemVer MinimumSupportedVersion,
    DateTimeOffset PublishedAtUtc, DateTimeOffset ExpiresAtUtc, Uri PackageUrl, long PackageSize,
    string PackageSha256, string ReleaseNotes, string KeyId, byte[] Signature)
{
    public const string Product = "ft-launcher"; public const int MaxManifestBytes = 64 * 1024;
    /// <summary>
    /// MinPackageBytes is 1 MiB (1,048,576 bytes) and MaxPackageBytes is 1 GiB (1,073,741,824
    /// bytes).
    /// </summary>
    public const long MinPackageBytes=1L<<20,MaxPackageBytes=1L<<30; public const int MaxReleaseNotes=4096;
    /// <summary>
    /// ClockSkew accepts a manifest up to 5 minutes past its expiry. MaxPublishedAhead tolerates
    /// publish times up to 24 hours ahead of now.
    /// </summary>
    public static readonly TimeSpan MaxValidity=TimeSpan.FromDays(90),ClockSkew=TimeSpan.FromMinutes(5),MaxPublishedAhead=TimeSpan.FromHours(24);
    /// <summary>
    /// The format allows whole seconds and a literal Z only, so fractional seconds or offsets fail
    /// TryDate.
    /// </summary>
    private const string DateFormat="yyyy-MM-dd'T'HH:mm:ss'Z'";
    public static string Statement(string channel,string platform,string version,string minimumSupportedVersion,
        long size,string sha256, DateTimeOffset publishedAtUtc, DateTimeOffset expiresAtUtc)
    {
        // The field order is fixed. The hash is lowercased and both dates are rendered in UTC with
        // DateFormat, so the signed text does not depend on culture or offset.
        Span<string> items=["ft-launcher-update","v2",Product,channel,platform,version,minimumSupportedVersion,
            size.ToString(CultureInfo.InvariantCulture),sha256.ToLowerInvariant(),
            publishedAtUtc.UtcDateTime.ToString(DateFormat,CultureInfo.InvariantCulture),
            expiresAtUtc.UtcDateTime.ToString(DateFormat,CultureInfo.InvariantCulture)];
        return string.Join('|',items);
    }
    public string Statement() => Statement(Channel,Platform,Version.ToString(),MinimumSupportedVersion.ToString(),
        PackageSize,PackageSha256,PublishedAtUtc,ExpiresAtUtc);
    /// <summary>
    /// Returns win-x64 or linux-x64 only when the OS or the process architecture is X64; otherwise
    /// it returns empty, which Verify treats as a platform mismatch.
    /// </summary>
    public static string CurrentPlatform => !System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.Equals(
        System.Runtime.InteropServices.Architecture.X64)&&!System.Runtime.InteropServices.RuntimeInformation.
        ProcessArchitecture.Equals(System.Runtime.InteropServices.Architecture.X64)?string.Empty:OperatingSystem.
        IsWindows()?"win-x64":OperatingSystem.IsLinux()?"linux-x64":string.Empty;
    public static UpdateManifestV2? Parse(byte[] json,out string? problem)=>Parse(json.AsSpan(),out problem);
    public static UpdateManifestV2? Parse(ReadOnlySpan<byte> json,out string? problem)
    {
        // The raw byte count is checked before any parsing.
        problem=null; if(json.Length>MaxManifestBytes)return Fail("UPDATE_MANIFEST_TOO_LARGE",out problem);
        // Nesting deeper than 8 throws JsonException, which the catch below maps to
        // UPDATE_MANIFEST_INVALID.
        try{using var document=JsonDocument.Parse(json.ToArray(),new JsonDocumentOptions{MaxDepth=8});
        // Duplicates are checked only at the top level here; the package object is checked
        // separately.
        var root=document.RootElement;if(root.ValueKind!=JsonValueKind.Object||HasDuplicateKeys(root))
            return Fail("UPDATE_MANIFEST_INVALID",out problem);
        // The schema must be the JSON number 2, so the string "2" or the number 2.5 both fail.
        if(!root.TryGetProperty("schema",out var schema)||schema.ValueKind!=JsonValueKind.Number||!schema.
            TryGetInt32(out var schemaValue)||schemaValue!=2)return Fail("UPDATE_SCHEMA_UNSUPPORTED",out problem);
        if(Text(root,"product")!=Product)return Fail("UPDATE_MANIFEST_INVALID",out problem);
        var channel=Text(root,"channel");var platform=Text(root,"platform");
        if(channel is not("stable" or "beta")||platform==null||!PlatformPattern().IsMatch(platform))
            return Fail("UPDATE_MANIFEST_INVALID",out problem);
        // Beta may carry a prerelease version and stable may not; a minimum above the version is
        // rejected.
        if(!LauncherSemVer.TryParse(Text(root,"version"),out var version)||
            !LauncherSemVer.TryParse(Text(root,"minimumSupportedVersion"),out var minimumSupported)||
            minimumSupported>version||(channel=="stable"&&version.IsPrerelease))return Fail("UPDATE_VERSION_INVALID",out problem);
        // The expiry must fall after publication and no more than 90 days later, so a 91-day
        // window fails.
        if(!TryDate(Text(root,"publishedAtUtc"),out var published)||!TryDate(Text(root,"expiresAtUtc"),out var expires)||
            expires<=published||expires-published>MaxValidity)return Fail("UPDATE_DATES_INVALID",out problem);
        if(!root.TryGetProperty("package",out var package)||package.ValueKind!=JsonValueKind.Object||HasDuplicateKeys(package))
            return Fail("UPDATE_MANIFEST_INVALID",out problem);
        var urlText=Text(package,"url");if(urlText==null||urlText.Length>2048||!Uri.TryCreate(urlText,UriKind.Absolute,out var packageUrl))
            return Fail("UPDATE_URL_INVALID",out problem);
        // The size must be a JSON integer within the bounds, so 1,048,575 fails.
        if(!package.TryGetProperty("size",out var sizeElement)||sizeElement.ValueKind!=JsonValueKind.Number||!sizeElement.
            TryGetInt64(out var size)||size<MinPackageBytes||size>MaxPackageBytes)return Fail("UPDATE_SIZE_INVALID",out problem);
        // Only lowercase hex is accepted, so an uppercase hash is rejected here.
        var sha=Text(package,"sha256");if(sha==null||!Sha256Pattern().IsMatch(sha))return Fail("UPDATE_SHA256_INVALID",out problem);
        var keyId=Text(root,"keyId");var signatureText=Text(root,"signature");
        if(keyId==null||!KeyIdPattern().IsMatch(keyId)||signatureText==null||signatureText.Length>1024)
            return Fail("UPDATE_SIGNATURE_INVALID",out problem);
        // The 1024-character limit caps the decoded signature at 768 bytes; its exact length is
        // checked in VerifySignature.
        byte[] signature;try{signature=Convert.FromBase64String(signatureText);}catch(FormatException)
        {return Fail("UPDATE_SIGNATURE_INVALID",out problem);}
        return new UpdateManifestV2(channel!,platform,version,minimumSupported,published,expires,packageUrl,size,sha,
            CleanNotes(Text(root,"releaseNotes")),keyId,signature);
        }catch(JsonException){return Fail("UPDATE_MANIFEST_INVALID",out problem);}
    }
    public string? Verify(IReadOnlyDictionary<string,string> trustedKeys, string expectedChannel,
        string expectedPlatform, DateTimeOffset now)
    {
        // The signature is checked first, so the later codes are reported only for manifests that
        // pass the signature check.
        if(!VerifySignature(trustedKeys,KeyId,Signature,Statement()))return "UPDATE_SIGNATURE_INVALID";
        if(!string.Equals(Channel,expectedChannel,StringComparison.Ordinal))return "UPDATE_CHANNEL_MISMATCH";
        if(string.IsNullOrEmpty(expectedPlatform)||!string.Equals(Platform,expectedPlatform,StringComparison.Ordinal))
            return "UPDATE_PLATFORM_MISMATCH";
        // At exactly ExpiresAtUtc plus 5 minutes the manifest already counts as expired.
        if(now>=ExpiresAtUtc+ClockSkew)return "UPDATE_MANIFEST_EXPIRED";
        if(PublishedAtUtc>now+MaxPublishedAhead)return "UPDATE_PUBLISHED_IN_FUTURE";
        return null;
    }
    public static bool VerifySignature(IReadOnlyDictionary<string,string> trustedKeys,string keyId,byte[] signature,
        string statement)
    {
        // A key id missing from the map yields false.
        if(!trustedKeys.TryGetValue(keyId,out var publicKey))return false;
        try{using var rsa=RSA.Create();rsa.ImportFromPem(publicKey.AsSpan());
            // Keys under 3072 bits are refused, and the signature must equal the modulus length;
            // for example, a 3072-bit key requires a 384-byte signature.
            if(rsa.KeySize<3072||signature.Length!=rsa.KeySize/8)return false;
            return rsa.VerifyData(Encoding.UTF8.GetBytes(statement),signature,HashAlgorithmName.SHA256,
                RSASignaturePadding.Pkcs1);
        }catch(Exception ex) when(ex is CryptographicException or ArgumentException){return false;}
    }
    private static UpdateManifestV2? Fail(string code,out string? problem){problem=code;return null;}
    private static string? Text(JsonElement element,string name)=>element.TryGetProperty(name,out var value)&&
        value.ValueKind==JsonValueKind.String?value.GetString():null;
    private static bool TryDate(string? text,out DateTimeOffset value)
    {
        // AssumeUniversal with AdjustToUniversal reads the trailing Z as UTC.
        value=default;if(text==null||!DateTime.TryParseExact(text,DateFormat,CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal|DateTimeStyles.AssumeUniversal,out var parsed))return false;
        value=new DateTimeOffset(DateTime.SpecifyKind(parsed,DateTimeKind.Utc));return true;
    }
    /// <summary>
    /// The ordinal comparison treats "url" and "Url" as different keys.
    /// </summary>
    private static bool HasDuplicateKeys(JsonElement element)=>element.EnumerateObject().Select(property=>property.Name)
        .GroupBy(name=>name,StringComparer.Ordinal).Any(group=>group.Count()>1);
    private static string CleanNotes(string? notes)
    {
        if(string.IsNullOrEmpty(notes))return string.Empty;
        // CRLF becomes LF, and every other control character, including a lone CR or a tab, is
        // removed; for example, "a\r\nb\tc" becomes "a\nbc".
        var clean=new string(notes.Replace("\r\n","\n").Where(ch=>ch=='\n'||!char.IsControl(ch)).ToArray());
        // Longer notes are cut to the first 4096 characters.
        return clean.Length<=MaxReleaseNotes?clean:clean[..MaxReleaseNotes];
    }
    /// <summary>
    /// \z rejects a trailing newline, which $ would allow; "win-x64" and "linux-arm64" both match.
    /// </summary>
    [GeneratedRegex("^[a-z]{3,7}-(x64|arm64)\\z",RegexOptions.CultureInvariant)] private static partial Regex PlatformPattern();
    [GeneratedRegex("^[0-9a-f]{64}\\z",RegexOptions.CultureInvariant)] private static partial Regex Sha256Pattern();
    [GeneratedRegex("^[a-z0-9-]{1,32}\\z",RegexOptions.CultureInvariant)] private static partial Regex KeyIdPattern();
}
