/*
 * Feeds raw header text to EmailHeaderCheck.Check and checks the parsed record. That record holds
 * the From address and domains, the sending server, IP and provider taken from Received lines,
 * SPF, DKIM and DMARC as EmailAuth values, whether SPF and DKIM passed for the From domain, and a
 * verdict sentence. The cases cover folded lines, two Authentication-Results headers, headers with
 * no results, and display names that hold an address of their own.
 */
using BridaZo.App.Tools;

namespace BridaZo.Tests;

public class EmailHeaderTests
{
    [Fact]
    public void A_message_signed_by_its_own_domain_passes_aligned_even_with_folded_lines()
    {
        // Continuation lines begin with whitespace, one of them with a single space, and must join
        // their header before it is read. SPF's domain sits on such a line.
        var r = EmailHeaderCheck.Check("""
            Received: by 2001:db8::1 with SMTP id q7csp1; Sat, 12 Dec 2026 09:00:02 -0800
            Received: from mail.shop.example (mail.shop.example. [203.0.113.5])
                    by mx.mailhost.example with ESMTPS id a1; Sat, 12 Dec 2026 09:00:01 -0800
            Authentication-Results: mx.mailhost.example;
                   dkim=pass header.i=@shop.example header.s=s1;
                   spf=pass (mailhost.example: domain of bounce@mail.shop.example designates 203.0.113.5 as permitted sender)
             smtp.mailfrom=bounce@mail.shop.example;
                   dmarc=pass (p=REJECT sp=REJECT) header.from=shop.example
            Return-Path: <bounce@mail.shop.example>
            From: Shop <orders@shop.example>
            Subject: Your order
            """);

        // The provider is expected to be the sending host's parent domain, and the Return-Path
        // domain keeps its mail subdomain.
        Assert.Equal(("orders@shop.example", "shop.example", "mail.shop.example"), (r.From, r.FromDomain, r.ReturnPathDomain));
        Assert.Equal(("mail.shop.example", "203.0.113.5", "shop.example"), (r.SendingServer, r.SendingIp, r.Provider));
        Assert.Equal((new EmailAuth("pass", "mail.shop.example"), new EmailAuth("pass", "shop.example"), new EmailAuth("pass", "shop.example")), (r.Spf, r.Dkim, r.Dmarc));
        // SPF passed for the mail subdomain, yet it still counts as aligned with the From domain
        // it lies under.
        Assert.Equal((true, true), (r.SpfAligned, r.DkimAligned));
        Assert.Equal("Sent as orders@shop.example by the server mail.shop.example [203.0.113.5] at shop.example. The checks pass for shop.example itself, so the sender is not faked.", r.Verdict);
    }

    [Fact]
    public void A_from_address_whose_checks_passed_only_for_another_domain_is_called_out()
    {
        // The top Received line is a relay with a private address, and the expected sending server
        // is the hop before it. The first Authentication-Results header fails DMARC; the second
        // one claims a pass for the From domain.
        var r = EmailHeaderCheck.Check("""
            Received: from relay.mailhost.example (relay.mailhost.example [10.0.0.2]) by mx.mailhost.example
            Received: from smtp.cheap-mailer.example (smtp.cheap-mailer.example [198.51.100.7]) by relay.mailhost.example
            Authentication-Results: mx.mailhost.example; spf=pass smtp.mailfrom=x@cheap-mailer.example;
             dkim=pass header.d=cheap-mailer.example; dmarc=fail (p=NONE) header.from=bank.example
            Authentication-Results: mx.mailhost.example; spf=pass smtp.mailfrom=support@bank.example; dmarc=pass header.from=bank.example
            From: "Bank Support" <support@bank.example>
            """);

        Assert.Equal(("smtp.cheap-mailer.example", "198.51.100.7", "cheap-mailer.example"), (r.SendingServer, r.SendingIp, r.Provider));
        // Spf and Dmarc must come from the first Authentication-Results header; the passing claim
        // in the second must not replace them.
        Assert.Equal((new EmailAuth("pass", "cheap-mailer.example"), new EmailAuth("fail", "bank.example"), false, false),
            (r.Spf, r.Dmarc, r.SpfAligned, r.DkimAligned));
        // The verdict names both the From domain and the domain the checks passed for.
        Assert.EndsWith("Be careful: the message did not pass bank.example's checks (they passed only for cheap-mailer.example), so the From address may be faked.", r.Verdict);
    }

    [Theory]
    [InlineData("", "unknown|", "The header carries no SPF, DKIM or DMARC results")]
    [InlineData("Received-SPF: softfail (example: transitioning) client-ip=192.0.2.9; envelope-from=\"a@news.example\";", "fail|news.example", "Be careful: the message did not pass news.example's checks, so")]
    public void Without_authentication_results_only_what_the_header_itself_shows_is_reported(string receivedSpf, string spf, string verdict)
    {
        // With an empty argument, the first line of the header is blank.
        var r = EmailHeaderCheck.Check($"""
            {receivedSpf}
            DKIM-Signature: v=1; a=rsa-sha256; d=News.example; s=k1;
              h=from:subject; b=abc
            From: news@news.example
            """);

        // DKIM and DMARC stay unknown. Their domain is expected in lower case, although the
        // signature's d= tag writes it with a capital.
        Assert.Equal((spf, new EmailAuth("unknown", "news.example"), new EmailAuth("unknown", "news.example")),
            ($"{r.Spf.Result}|{r.Spf.Domain}", r.Dkim, r.Dmarc));
        // No Received header is present, so server and provider are empty and the verdict opens
        // with only the address.
        Assert.Equal(("", ""), (r.SendingServer, r.Provider));
        Assert.StartsWith("Sent as news@news.example. " + verdict, r.Verdict);
    }

    /// <summary>
    /// The address in angle brackets wins over any address in the quoted display name, even one
    /// with brackets of its own. A trailing parenthesised comment is dropped.
    /// </summary>
    [Theory]
    [InlineData("Bank <support@bank.example>", "support@bank.example")]
    [InlineData("\"support@bank.example\" <x@other.example>", "x@other.example")]
    [InlineData("\"Bank <support@bank.example>\" <x@other.example>", "x@other.example")]
    [InlineData("x@other.example (Bank)", "x@other.example")]
    public void The_from_address_is_the_real_one_not_one_written_in_the_display_name(string from, string address) =>
        Assert.Equal(address, EmailHeaderCheck.Check("From: " + from).From);
}
