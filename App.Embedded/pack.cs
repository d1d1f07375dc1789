// Packs the two pages at build time, run by App.Embedded.csproj as `dotnet run --file pack.cs -- web obj/pages`.
// Each page is compressed with Brotli and encrypted with AES-GCM under a fresh random key into a blob
// laid out as EmbeddedResourceLoader reads it: a 12-byte nonce, a 16-byte tag, then the ciphertext.
// ResourceSecrets, with each blob's hash and the key, is written beside the blobs; neither is committed.
using System.IO.Compression;
using System.Security.Cryptography;

var key = RandomNumberGenerator.GetBytes(32);
var hashes = new List<string>();
Directory.CreateDirectory(args[1]);
foreach (var name in new[] { "locked", "unlocked" })
{
    using var compressed = new MemoryStream();
    using (var brotli = new BrotliStream(compressed, CompressionLevel.SmallestSize))
    {
        brotli.Write(File.ReadAllBytes(Path.Combine(args[0], name + ".html")));
    }

    var plaintext = compressed.ToArray();
    var blob = new byte[28 + plaintext.Length];
    RandomNumberGenerator.Fill(blob.AsSpan(0, 12));
    using (var aesGcm = new AesGcm(key, 16))
    {
        aesGcm.Encrypt(blob.AsSpan(0, 12), plaintext, blob.AsSpan(28), blob.AsSpan(12, 16));
    }

    File.WriteAllBytes(Path.Combine(args[1], name + ".bundle"), blob);
    hashes.Add($"\"{name}\" => \"{Convert.ToHexString(SHA256.HashData(blob))}\"");
}

File.WriteAllText(Path.Combine(args[1], "ResourceSecrets.cs"), $$"""
    // Written by pack.cs at build time, with the bundles beside it.
    namespace App.Embedded;

    internal static class ResourceSecrets
    {
        internal static string A(string resourceKey) => resourceKey switch { {{string.Join(", ", hashes)}}, _ => "" };

        internal static byte[] A() => [{{string.Join(", ", key)}}];
    }
    """);
