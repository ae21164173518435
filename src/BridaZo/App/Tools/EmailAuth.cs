namespace BridaZo.App.Tools;

/// <summary>
/// One sender check (SPF, DKIM or DMARC) as a message header reports it: <see cref="Result"/> is
/// "pass", "fail", "none" (the domain does not use it) or "unknown" (the header does not say), and
/// <see cref="Domain"/> the domain it was checked for ("" when the header names none).
/// </summary>
public sealed record EmailAuth(string Result, string Domain);
