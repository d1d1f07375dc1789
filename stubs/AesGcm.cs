// Stand-in for System.Security.Cryptography.AesGcm, which net48 lacks: called members only, handing
// the work on to BouncyCastle's GCM mode. A tag that does not match throws CryptographicException.
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace System.Security.Cryptography;

internal sealed class AesGcm : IDisposable
{
    public AesGcm(byte[] key, int tagSizeInBytes)
    {
        this.key = key.ToArray();
        tagBits = tagSizeInBytes * 8;
    }

    /// <summary>
    /// Unlike .NET's AesGcm, nonce, tag and plaintext lengths go unchecked here; a plaintext span
    /// shorter than the ciphertext fails only at the final copy.
    /// </summary>
    public void Decrypt(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> ciphertext, ReadOnlySpan<byte> tag, Span<byte> plaintext)
    {
        var gcm = new GcmBlockCipher(AesUtilities.CreateEngine());
        gcm.Init(false, new AeadParameters(new KeyParameter(key), tagBits, nonce.ToArray()));
        var input = new byte[ciphertext.Length + tag.Length];
        ciphertext.CopyTo(input);
        tag.CopyTo(input.AsSpan(ciphertext.Length));
        var output = new byte[gcm.GetOutputSize(input.Length)];
        try
        {
            gcm.DoFinal(output, gcm.ProcessBytes(input, 0, input.Length, output, 0));
        }
        catch (InvalidCipherTextException ex)
        {
            throw new CryptographicException(ex.Message, ex);
        }

        output.CopyTo(plaintext);
        CryptographicOperations.ZeroMemory(output);
    }

    public void Dispose() => CryptographicOperations.ZeroMemory(key);

    byte[] key;
    int tagBits;
}
