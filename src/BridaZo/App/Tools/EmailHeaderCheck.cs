using System.Text.RegularExpressions;

namespace BridaZo.App.Tools;

/// <summary>
/// The email header tool: which account and provider sent a message, and whether the receiving
/// server's SPF, DKIM and DMARC checks show the From domain really sent it. Everything is read from
/// the pasted header; nothing is looked up (no DNS, no reputation service).
/// </summary>
public static class EmailHeaderCheck
{
    private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;

    /// <summary>Checks a pasted header; a body pasted after it (past the first blank line) is ignored.</summary>
    public static EmailHeaderReport Check(string header)
    {
        var fields = Fields(header);
        string First(string name) => fields.FirstOrDefault(f => f.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).Value ?? "";
        var from = Address(First("From"));
        var fromDomain = DomainOf(from);
        bool Aligned(string domain) => domain.Length > 0 && fromDomain.Length > 0 && OrgDomain(domain) == OrgDomain(fromDomain);

        var (server, ip) = SendingHop(fields.Where(f => f.Name.Equals("Received", StringComparison.OrdinalIgnoreCase)).Select(f => f.Value));
        // Only the newest Authentication-Results counts: the receiving server adds it on top, and
        // older ones may have been written by the sender.
        var results = Results(First("Authentication-Results"));
        EmailAuth? Pick(string method) => results.Where(r => r.Method == method)
            .OrderByDescending(r => r.Auth.Result == "pass" && Aligned(r.Auth.Domain))
            .ThenByDescending(r => r.Auth.Result == "pass").Select(r => r.Auth).FirstOrDefault();

        var receivedSpf = First("Received-SPF");
        var spf = Pick("spf") ?? (receivedSpf.Length > 0
            ? new EmailAuth(Result(receivedSpf.Split(' ')[0]), DomainOf(Regex.Match(receivedSpf, @"envelope-from=""?<?([^\s;""<>]+)", Options).Groups[1].Value))
            : new EmailAuth("unknown", ""));
        // A DKIM signature nobody checked is unknown; no signature at all is none.
        var signature = First("DKIM-Signature");
        var dkim = Pick("dkim") ?? new EmailAuth(signature.Length > 0 ? "unknown" : "none",
            Regex.Match(signature, @"(?:^|;)\s*d=([^\s;]+)", Options).Groups[1].Value.ToLowerInvariant());
        var dmarc = Pick("dmarc") ?? new EmailAuth("unknown", fromDomain);

        var provider = Regex.IsMatch(server, "[a-z]", RegexOptions.IgnoreCase) ? OrgDomain(server) : "";
        var report = new EmailHeaderReport(from, fromDomain, DomainOf(Address(First("Return-Path"))), server, ip, provider,
            spf, dkim, dmarc, Aligned(spf.Domain), Aligned(dkim.Domain), "");
        return report with { Verdict = Verdict(report) };
    }

    /// <summary>The header's fields in order, folded lines joined, up to the first blank line.</summary>
    private static List<(string Name, string Value)> Fields(string header)
    {
        var fields = new List<(string Name, string Value)>();
        foreach (var line in Regex.Split(header, "\r?\n"))
        {
            if (line.Trim().Length == 0)
            {
                if (fields.Count > 0) break;
            }
            else if (line[0] is ' ' or '\t' && fields.Count > 0)
                fields[^1] = (fields[^1].Name, fields[^1].Value + " " + line.Trim());
            else if (line.IndexOf(':') is > 0 and var colon)
                fields.Add((line[..colon].Trim(), line[(colon + 1)..].Trim()));
        }
        return fields;
    }

    /// <summary>
    /// The address of a From or Return-Path value: the last one in angle brackets, since a display
    /// name can hold a made-up one ("Bank &lt;support@bank.example&gt;" &lt;x@other.example&gt;); else the bare one.
    /// </summary>
    private static string Address(string value) =>
        Regex.Matches(value, @"<([^<>\s]+@[^<>\s]+)>").LastOrDefault()?.Groups[1].Value
        ?? Regex.Match(value, @"[^\s<>""(),;:]+@[^\s<>""(),;:]+").Value;

    /// <summary>The domain of an address or of a domain name, in lower case.</summary>
    private static string DomainOf(string address) => address[(address.LastIndexOf('@') + 1)..].Trim('.', '>', '"').ToLowerInvariant();

    /// <summary>
    /// The registered domain of a host name, for telling providers apart and for alignment: its last
    /// two labels, or three under a country's co/com/net/org/ac/gov/edu (shop.co.uk).
    /// </summary>
    private static string OrgDomain(string host)
    {
        var labels = host.Trim('.').ToLowerInvariant().Split('.');
        var take = labels.Length > 2 && labels[^1].Length == 2 && labels[^2] is "co" or "com" or "net" or "org" or "ac" or "gov" or "edu" ? 3 : 2;
        return string.Join('.', labels.TakeLast(take));
    }

    /// <summary>
    /// The server that handed the message to the receiving side: the newest Received hop (hops
    /// are added on top) whose "from" server is at another provider than its "by" server; else the
    /// newest with a "from". Its name and the IP in brackets (or bare in parentheses).
    /// </summary>
    private static (string Server, string Ip) SendingHop(IEnumerable<string> received)
    {
        var hops = received.Select(r => Regex.Match(r, @"^from\s+(\S+)(.*?)\sby\s+(\S+)", Options)).Where(m => m.Success).ToList();
        var hop = hops.FirstOrDefault(m => OrgDomain(m.Groups[1].Value) != OrgDomain(m.Groups[3].Value)) ?? hops.FirstOrDefault();
        if (hop is null) return ("", "");
        var ip = Regex.Match(hop.Groups[2].Value, @"\[(?:IPv6:)?([0-9a-f:.]+)\]|\((\d+\.\d+\.\d+\.\d+)\)", Options);
        return (hop.Groups[1].Value.Trim('.'), ip.Groups[1].Success ? ip.Groups[1].Value : ip.Groups[2].Value);
    }

    /// <summary>Each spf=, dkim= and dmarc= result in an Authentication-Results value, with the domain it names.</summary>
    private static List<(string Method, EmailAuth Auth)> Results(string value)
    {
        var list = new List<(string, EmailAuth)>();
        foreach (var part in Regex.Replace(value, @"\([^()]*\)", " ").Split(';'))
        {
            var m = Regex.Match(part, @"^\s*(spf|dkim|dmarc)\s*=\s*([\w-]+)(.*)$", Options);
            if (!m.Success) continue;
            var domain = Regex.Match(m.Groups[3].Value, @"(?:smtp\.mailfrom|smtp\.helo|header\.d|header\.i|header\.from)\s*=\s*""?([^\s;""]+)", Options).Groups[1].Value;
            list.Add((m.Groups[1].Value.ToLowerInvariant(), new EmailAuth(Result(m.Groups[2].Value), DomainOf(domain))));
        }
        return list;
    }

    /// <summary>A reported result as pass, fail, none or unknown (neutral, temperror, permerror…).</summary>
    private static string Result(string word) => word.ToLowerInvariant() switch
    {
        "pass" => "pass",
        "fail" or "softfail" or "hardfail" or "permfail" => "fail",
        // Microsoft's "bestguesspass" means the domain publishes no DMARC policy.
        "none" or "bestguesspass" => "none",
        _ => "unknown",
    };

    /// <summary>Who sent the message, then whether the From domain's checks back it up.</summary>
    private static string Verdict(EmailHeaderReport r)
    {
        if (r.From.Length == 0) return "The header has no From address to check.";
        var who = $"Sent as {r.From}" + (r.SendingServer.Length == 0 ? "" :
            $" by the server {r.SendingServer}" + (r.SendingIp.Length > 0 ? $" [{r.SendingIp}]" : "") + (r.Provider.Length > 0 ? $" at {r.Provider}" : "")) + ". ";
        var checks = new[] { (Auth: r.Spf, Aligned: r.SpfAligned), (Auth: r.Dkim, Aligned: r.DkimAligned) };
        var others = checks.Where(c => c.Auth.Result == "pass" && c.Auth.Domain.Length > 0 && !c.Aligned).Select(c => c.Auth.Domain).Distinct().ToList();
        var genuine = r.Dmarc.Result != "fail" && (r.Dmarc.Result == "pass" || checks.Any(c => c.Auth.Result == "pass" && c.Aligned));
        var judgement = genuine ? $"The checks pass for {r.FromDomain} itself, so the sender is not faked."
            : r.Dmarc.Result == "fail" || others.Count > 0 || checks.Any(c => c.Auth.Result == "fail" && c.Aligned)
                ? $"Be careful: the message did not pass {r.FromDomain}'s checks" + (others.Count > 0 ? $" (they passed only for {string.Join(" and ", others)})" : "") + ", so the From address may be faked."
            : !new[] { r.Spf, r.Dkim, r.Dmarc }.Any(a => a.Result is "pass" or "fail")
                ? "The header carries no SPF, DKIM or DMARC results, so it cannot tell whether the sender was faked."
            : $"Nothing in the header confirms that {r.FromDomain} sent this message; treat it with care.";
        var policy = r.Dmarc.Result == "none" ? $" {r.FromDomain} has no DMARC policy, so it does not ask receivers to refuse spoofed senders." : "";
        return who + judgement + policy;
    }
}
