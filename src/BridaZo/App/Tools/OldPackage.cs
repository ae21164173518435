using System.Security.Principal;

namespace BridaZo.App.Tools;

/// <summary>One package that is not the newest copy of its driver.</summary>
public sealed record OldPackage(
    string PublishedInf, string OriginalInf, string Class, string Provider,
    string Version, string Date, string NewerVersion, string Folder, long Bytes);
