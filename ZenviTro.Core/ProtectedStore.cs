using System.Security.Cryptography;
using System.Text.Json;

namespace ZenviTro.Core;

/// <summary>Protects the stored activation record from other users and other machines.</summary>
public interface IStateProtector
{
    byte[] Protect(byte[] data);

    byte[] Unprotect(byte[] data);
}

/// <summary>DPAPI in the current user's scope.</summary>
public sealed class WindowsStateProtector : IStateProtector
{
    public byte[] Protect(byte[] data)
        => ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);

    public byte[] Unprotect(byte[] data)
        => ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);
}

/// <summary>
/// Keeps the activation record in one protected file. A missing, unreadable or foreign file loads as
/// no record at all.
/// </summary>
public sealed class ProtectedStore
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public ProtectedStore(string path, IStateProtector protector)
    {
        this.path = path;
        this.protector = protector;
    }

    public ActivationRecord? Load()
    {
        try
        {
            var record = JsonSerializer.Deserialize<ActivationRecord>(
                protector.Unprotect(File.ReadAllBytes(path)),
                JsonOptions);
            return record?.Version == 1 ? record : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Written to a temporary file and moved over the real one, so a crash mid-write leaves the
    /// previous record intact.
    /// </summary>
    public void Save(ActivationRecord record)
    {
        var temp = path + ".tmp";
        File.WriteAllBytes(temp, protector.Protect(JsonSerializer.SerializeToUtf8Bytes(record, JsonOptions)));
        File.Move(temp, path, true);
    }

    string path;
    IStateProtector protector;
}
