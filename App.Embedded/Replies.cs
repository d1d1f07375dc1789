#pragma warning disable CS8981 // the replies keep the short lower-case names that MainForm uses
namespace App.Embedded;

// The replies MainForm posts to the page, serialized with camelCase names.
internal sealed record at<T1, T2, T3, T4, T5, T6>(T1 Version, T2 Name, T3 Build, T4 Profile, T5 Access, T6 Locked);
internal sealed record ba<T>(T Opened);
internal sealed record bb<T>(T Reloading);
internal sealed record bc<T>(T Message);
internal sealed record bd<T1, T2, T3>(T1 Type, T2 Id, T3 Error);
internal sealed record be<T1, T2, T3>(T1 Type, T2 Id, T3 Result);
internal sealed record bf<T>(T Cancelled);
internal sealed record bg<T>(T Saved);
internal sealed record bh<T>(T Backup);
