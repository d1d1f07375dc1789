/*
 * Records for license state: a status for display, and a stored activation with its key, instance
 * and release flag.
 */
namespace ZenviTro.Core;

public sealed record AccessStatus(
    bool Activated,
    bool Configured,
    string Message);

public sealed record ActivationRecord(
    int Version,
    string Product,
    string Environment,
    string Machine,
    string Instance,
    string Key,
    bool Released = false);
