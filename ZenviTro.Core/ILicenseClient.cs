namespace ZenviTro.Core;

/// <summary>The three calls of the licence API that LicenseService makes.</summary>
public interface ILicenseClient
{
    Task<ActivationReply> Activate(string key, string device, CancellationToken cancellation);

    Task Deactivate(string key, string instance, CancellationToken cancellation);

    Task<bool> Validate(string key, string instance, CancellationToken cancellation);
}
