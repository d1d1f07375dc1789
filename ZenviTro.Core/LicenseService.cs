/*
 * Activates, rechecks and releases a licence through an ILicenseClient, and keeps one
 * ActivationRecord in a ProtectedStore. Every public call ends in Status(), which reloads the
 * record and counts it only when Active() finds it unreleased and bound to this build's product,
 * environment and machine. Server calls go through Call, which turns refusals, network failures
 * and cancellations into InvalidDataException messages. Releasing a licence does not delete the
 * record: it saves it again with Released set.
 */
using System.Security.Cryptography;
using System.Text;

namespace ZenviTro.Core;

/// <summary>
/// Activates, checks and releases this machine's licence through the licence API, and keeps the
/// result in the protected store. Only the messages of InvalidDataException reach the page, so every
/// refusal is turned into one.
/// </summary>
public sealed class LicenseService
{
    const string NotConfigured = "Licensing is not configured in this build.";

    public LicenseService(
        ReleaseSettings settings,
        ProtectedStore store,
        ILicenseClient client,
        string machine)
    {
        this.settings = settings;
        this.store = store;
        this.client = client;
        this.machine = machine;
    }

    /// <summary>
    /// Hex of the SHA-256 of the UTF-8 machine name, so the same name always gives the same
    /// 64-character identity.
    /// </summary>
    public static string MachineIdentity()
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName)));

    public AccessStatus Status()
    {
        // The store is read again on every call, so a record saved by an earlier Activate or
        // Deactivate is reflected at once.
        var activated = Active() is not null;
        var configured = settings.IsConfigured;
        return new AccessStatus(
            activated,
            configured,
            activated ? "ZenviTro is activated on this computer."
            : configured ? "Enter your licence key to unlock ZenviTro."
            : NotConfigured);
    }

    public async Task<AccessStatus> Activate(string key)
    {
        key = key.Trim();
        // The blank-key check comes before the configuration check, so a blank key gets its own
        // message even in an unconfigured build.
        if (key.Length == 0)
        {
            throw new InvalidDataException("Enter a licence key.");
        }

        if (!settings.IsConfigured)
        {
            throw new InvalidDataException(NotConfigured);
        }

        var reply = await Call(token => client.Activate(key, machine, token));
        // The reply is checked before anything is saved, so a key for another product leaves the
        // store as it was.
        if (reply.ProductId != settings.ProductId)
        {
            throw new InvalidDataException("This licence key is for another product.");
        }

        // Version 1 is the only version ProtectedStore loads back; product, environment and
        // machine are stored so that Active() can reject the record anywhere else.
        store.Save(new ActivationRecord(1, settings.ProductId, settings.Environment, machine, reply.Id, key));
        return Status();
    }

    public async Task<AccessStatus> Recheck()
    {
        if (Active() is not { } record)
        {
            return Status();
        }

        // Only a false answer marks the record released; if Call throws, Save is never reached and
        // the record stays active.
        if (!await Call(token => client.Validate(record.Key, record.Instance, token)))
        {
            store.Save(record with { Released = true });
        }

        return Status();
    }

    public async Task<AccessStatus> Deactivate()
    {
        if (Active() is not { } record)
        {
            return Status();
        }

        // Deactivate has no result, so the lambda returns true just to fit Call's Task<T>; the
        // record is flagged released only after the server call succeeded.
        await Call(async token =>
        {
            await client.Deactivate(record.Key, record.Instance, token);
            return true;
        });
        store.Save(record with { Released = true });
        return Status();
    }

    ActivationRecord? Active()
    {
        var record = store.Load();
        // A record saved under another product id, environment or machine identity counts as no
        // activation at all.
        return record is { Released: false }
            && record.Product == settings.ProductId
            && record.Environment == settings.Environment
            && record.Machine == machine
            ? record
            : null;
    }

    static async Task<T> Call<T>(Func<CancellationToken, Task<T>> request)
    {
        try
        {
            // No token is ever cancelled from here, so any OperationCanceledException comes from
            // the client itself.
            return await request(CancellationToken.None);
        }
        catch (LicenseRequestException)
        {
            throw new InvalidDataException("The licence server refused this request.");
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
        {
            throw new InvalidDataException("The licence server could not be reached. Try again later.");
        }
    }

    ReleaseSettings settings;
    ProtectedStore store;
    ILicenseClient client;
    string machine;
}
