/*
 * Loads one of two permitted encrypted resources embedded in the executing assembly and returns
 * their decoded bytes. Load checks the key, returns a cached copy if there is one, and finds the
 * single manifest resource that the nested matcher accepts. It reads that resource fully, decodes
 * it with DecryptAndDecompress and caches the result. Decoding checks a SHA-256 hash, opens the
 * bytes with AES-GCM and Brotli-decompresses the plaintext.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;

namespace App.Embedded
{
  internal sealed class EmbeddedResourceLoader
  {
    /// <summary>
    /// Holds decoded bytes by resource key and is filled only after a successful decode, so each
    /// resource is decrypted at most once per loader instance.
    /// </summary>
    private readonly Dictionary<string, byte[]> cache = new Dictionary<string, byte[]>();

    public byte[] Load(string resourceKey)
    {
      ResourceMatcher matcher = new ResourceMatcher();
      matcher.ResourceKey = resourceKey;
      // Only the two keys from ar.ResourceStrings are accepted, and any other key fails before the
      // assembly is searched.
      if (matcher.ResourceKey != ar.ResourceStrings.A() && matcher.ResourceKey != ar.ResourceStrings.a())
        throw new InvalidDataException();
      byte[] cached;
      if (this.cache.TryGetValue(matcher.ResourceKey, out cached))
        return cached;
      Assembly executingAssembly = Assembly.GetExecutingAssembly();
      // Single throws if no resource name, or more than one, ends with the suffix built from the
      // key.
      string resourceName = executingAssembly.GetManifestResourceNames().Single(matcher.Matches);
      Stream manifestResourceStream = executingAssembly.GetManifestResourceStream(resourceName);
      if (manifestResourceStream == null)
        throw new InvalidDataException(ar.ResourceStrings.B());
      try
      {
        MemoryStream destination = new MemoryStream();
        try
        {
          manifestResourceStream.CopyTo(destination);
          byte[] data = destination.ToArray();
          byte[] decoded = DecryptAndDecompress(matcher.ResourceKey, data);
          this.cache.Add(matcher.ResourceKey, decoded);
          return decoded;
        }
        finally
        {
          if (destination != null)
            destination.Dispose();
        }
      }
      finally
      {
        if (manifestResourceStream != null)
          manifestResourceStream.Dispose();
      }
    }

    internal static byte[] DecryptAndDecompress(string resourceKey, byte[] data)
    {
      // The hash covers the whole stored blob, nonce and tag included, and is compared as the
      // uppercase hex that Convert.ToHexString produces.
      if (Convert.ToHexString(SHA256.HashData(data)) != ResourceSecrets.A(resourceKey))
        throw new CryptographicException(ar.ResourceStrings.b());
      byte[] key = ResourceSecrets.A();
      // The stored layout is a 12-byte nonce, a 16-byte tag, then the ciphertext, so a 100-byte
      // blob yields 72 plaintext bytes.
      byte[] plaintext = new byte[data.Length - 28];
      try
      {
        using (AesGcm aesGcm = new AesGcm(key, 16))
          aesGcm.Decrypt(data.AsSpan(0, 12), data.AsSpan(28), data.AsSpan(12, 16), plaintext);
      }
      finally
      {
        // Wipes the key buffer even when Decrypt throws on a tag mismatch.
        CryptographicOperations.ZeroMemory(key);
      }
      MemoryStream input = new MemoryStream(plaintext);
      try
      {
        BrotliStream brotliStream = new BrotliStream(input, CompressionMode.Decompress);
        try
        {
          MemoryStream destination = new MemoryStream();
          try
          {
            brotliStream.CopyTo(destination);
            byte[] array = destination.ToArray();
            // Clears the plaintext once it is decompressed, so only the returned copy remains.
            CryptographicOperations.ZeroMemory(plaintext);
            return array;
          }
          finally
          {
            if (destination != null)
              destination.Dispose();
          }
        }
        finally
        {
          if (brotliStream != null)
            brotliStream.Dispose();
        }
      }
      finally
      {
        if (input != null)
          input.Dispose();
      }
    }

    private sealed class ResourceMatcher
    {
      public string ResourceKey;

      internal bool Matches(string resourceName)
      {
        return resourceName.EndsWith(ar.ResourceStrings.W() + this.ResourceKey + ar.ResourceStrings.w(), StringComparison.Ordinal);
      }
    }
  }
}
