namespace BridaZo.App.Tools;

/// <summary>
/// What a pasted e-mail header says about its sender: the From address and its domain, the
/// Return-Path's domain, the server that handed the message to the receiving side (its name, its
/// IP and the provider it belongs to; "" when the header does not say), the SPF, DKIM and DMARC
/// results, whether SPF's and DKIM's domains match the From domain, and a plain-English verdict.
/// </summary>
public sealed record EmailHeaderReport(
    string From, string FromDomain, string ReturnPathDomain,
    string SendingServer, string SendingIp, string Provider,
    EmailAuth Spf, EmailAuth Dkim, EmailAuth Dmarc,
    bool SpfAligned, bool DkimAligned, string Verdict);
