namespace IxdeTro.Core.Streams;

/// <summary>
/// An optional program IxdeTro can use: its name, where it comes from,
/// whether that download is an archive, the program files it holds, and
/// what it is for.
/// </summary>
public sealed record Helper(
    string Name,
    string Url,
    bool IsZip,
    string[] Executables,
    string Purpose);
