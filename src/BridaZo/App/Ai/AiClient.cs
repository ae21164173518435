using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BridaZo.App.Ai;

/// <summary>
/// Talks to Rain AI on the licence server: asks whether this PC may use it, sends a question with
/// the scan as context and streams the answer back. Whether Rain AI may be used is always the
/// server's decision; any failure counts as "not allowed".
/// </summary>
public sealed class AiClient
{
    /// <summary>For the entitlement check: a short answer, so a short wait.</summary>
    private static readonly HttpClient CheckHttp = Net.Client(TimeSpan.FromSeconds(15));

    /// <summary>For questions: the timeout covers only the wait for the answer to start.</summary>
    private static readonly HttpClient AskHttp = Net.Client(TimeSpan.FromSeconds(60));

    /// <summary>The longest a whole answer may take to stream in.</summary>
    private static readonly TimeSpan AnswerLimit = TimeSpan.FromMinutes(3);

    /// <summary>One action line, plain or in markdown: optional list mark, optional bold, "ACTION:" in capitals
    /// (so a sentence starting "Action:" stays text).</summary>
    private static readonly Regex ActionLine = new(
        @"^\s*(?:[-*•]\s+)?\**\s*ACTION\s*:\s*\**\s*(?<rest>.*)$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Asks the server whether this PC may use Rain AI now and how many questions are left today.
    /// Never throws and never allows on a failure: no key gives "no_license"; a refusal gives the
    /// server's reason ("not_allowed" when it sent none); no network, an error status without a
    /// reason, or an unreadable answer give "offline".
    /// </summary>
    public async Task<AiEntitlement> CheckAsync(DriverLicenseState license)
    {
        if (string.IsNullOrEmpty(license.Key) || string.IsNullOrEmpty(license.MachineId))
            return new AiEntitlement(false, "no_license", 0, 0);
        try
        {
            using var res = await CheckHttp.PostAsJsonAsync(DriverLicense.Endpoint + "/driver/ai/check",
                new { key = license.Key, machineId = license.MachineId, product = "bridazo" });
            JsonElement body;
            try { body = await res.Content.ReadFromJsonAsync<JsonElement>(); }
            catch { return new AiEntitlement(false, "offline", 0, 0); }
            if (body.ValueKind != JsonValueKind.Object) return new AiEntitlement(false, "offline", 0, 0);

            var reason = Text(body, "reason");
            var remaining = Number(body, "remaining");
            var limit = Number(body, "limitPerDay");
            // Allowed only on a success status with an explicit JSON true.
            var allowed = res.IsSuccessStatusCode
                && body.TryGetProperty("allowed", out var a) && a.ValueKind == JsonValueKind.True;
            if (allowed) return new AiEntitlement(true, "", remaining, limit);
            // A plain "no" from the server without a reason is "not_allowed"; a failure status
            // without a reason counts as the server not being reachable.
            if (reason.Length == 0)
                reason = res.IsSuccessStatusCode && body.TryGetProperty("allowed", out var no) && no.ValueKind == JsonValueKind.False
                    ? "not_allowed" : "offline";
            return new AiEntitlement(false, reason, remaining, limit);
        }
        catch
        {
            return new AiEntitlement(false, "offline", 0, 0);
        }
    }

    /// <summary>
    /// Sends a question with the scan <paramref name="context"/> and the user's
    /// <paramref name="language"/> (two-letter code), passes each piece of the answer to
    /// <paramref name="onPiece"/> as it arrives (possibly off the UI thread), and returns the whole
    /// reply with the questions left today (-1 when the server sent no count). The AI model and key
    /// saved in <see cref="AppSettings"/> go with it. Failures throw an
    /// exception whose message can be shown to the user as it is.
    /// </summary>
    public async Task<(string Reply, int Remaining)> AskAsync(
        DriverLicenseState license, string question, string context, string language, Action<string> onPiece)
    {
        if (string.IsNullOrEmpty(license.Key) || string.IsNullOrEmpty(license.MachineId))
            throw new InvalidOperationException("Rain AI needs BridaZo Pro on this PC.");

        using var cts = new CancellationTokenSource(AnswerLimit);
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, DriverLicense.Endpoint + "/driver/ai/ask")
            {
                Content = JsonContent.Create(AskBody(license, question, context, language, AppSettings.Load())),
            };
            using var res = await AskHttp.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false);
            if (!res.IsSuccessStatusCode)
                throw new InvalidOperationException(await RefusalAsync(res, cts.Token).ConfigureAwait(false));

            // The answer is one JSON object per line: {"piece":"…"}, then {"remaining":n}, or
            // {"error":"…"} when the server gives up part way.
            await using var stream = await res.Content.ReadAsStreamAsync(cts.Token).ConfigureAwait(false);
            using var reader = new StreamReader(stream, Encoding.UTF8);
            var reply = new StringBuilder();
            var remaining = -1;
            while (await reader.ReadLineAsync(cts.Token).ConfigureAwait(false) is { } line)
            {
                if (line.Trim().Length == 0) continue;
                JsonElement item;
                try { item = JsonSerializer.Deserialize<JsonElement>(line); }
                catch (JsonException) { throw new InvalidOperationException("Rain AI sent an answer that could not be read."); }
                if (item.ValueKind != JsonValueKind.Object) continue;

                if (Text(item, "error") is { Length: > 0 } error) throw new InvalidOperationException(error);
                if (Text(item, "piece") is { Length: > 0 } piece)
                {
                    reply.Append(piece);
                    onPiece(piece);
                }
                if (item.TryGetProperty("remaining", out var r) && r.ValueKind == JsonValueKind.Number && r.TryGetInt32(out var n)) remaining = n;
            }
            if (reply.Length == 0) throw new InvalidOperationException("Rain AI sent no answer. Please try again.");
            return (reply.ToString(), remaining);
        }
        catch (OperationCanceledException)
        {
            throw new InvalidOperationException("Rain AI took too long to answer. Please try again.");
        }
        catch (HttpRequestException ex)
        {
            throw new InvalidOperationException("Could not reach Rain AI: " + ex.Message, ex);
        }
        catch (IOException ex)
        {
            throw new InvalidOperationException("The connection to Rain AI was lost: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// The body of a question: the licence, the question, its context and language, and the AI
    /// <c>model</c> and <c>apiKey</c> saved in <paramref name="settings"/> only when they are set.
    /// The server still decides whether Rain AI may be used.
    /// </summary>
    internal static Dictionary<string, string> AskBody(
        DriverLicenseState license, string question, string context, string language, AppSettings settings)
    {
        var body = new Dictionary<string, string>
        {
            ["key"] = license.Key,
            ["machineId"] = license.MachineId,
            ["product"] = "bridazo",
            ["question"] = question,
            ["context"] = context,
            ["language"] = language,
        };
        if (!string.IsNullOrWhiteSpace(settings.AiModel)) body["model"] = settings.AiModel.Trim();
        if (!string.IsNullOrWhiteSpace(settings.AiKey)) body["apiKey"] = settings.AiKey.Trim();
        return body;
    }

    /// <summary>
    /// Takes the <c>ACTION: kind | device | reason</c> lines out of a reply and returns the text that
    /// is left (trimmed) and the actions in order. Bold markers (<c>**ACTION:**</c>) and fields in
    /// angle brackets (<c>&lt;restore_point&gt;</c>) are accepted; a line without a plain kind
    /// (letters and '_') is removed but gives no action, and a repeated action is given once.
    /// </summary>
    public static (string Text, List<AiAction> Actions) Split(string reply)
    {
        var kept = new List<string>();
        var actions = new List<AiAction>();
        foreach (var raw in reply.Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            var m = ActionLine.Match(line);
            if (!m.Success) { kept.Add(line); continue; }

            var fields = m.Groups["rest"].Value.Split('|').Select(Field).ToList();
            var kind = fields[0].ToLowerInvariant();
            if (kind.Length == 0 || !kind.All(c => c is (>= 'a' and <= 'z') or '_')) continue;
            var action = new AiAction(kind, fields.ElementAtOrDefault(1) ?? "", fields.ElementAtOrDefault(2) ?? "");
            if (!actions.Contains(action)) actions.Add(action);
        }
        return (string.Join("\n", kept).Trim(), actions);
    }

    /// <summary>One field of an action line without spaces, bold markers, backticks or angle brackets.</summary>
    private static string Field(string s) => s.Trim().Trim('*', '`', ' ').Trim().TrimStart('<').TrimEnd('>').Trim();

    /// <summary>The text to show for a refused question: the server's "message" or "error", or a
    /// plain sentence with the status code.</summary>
    private static async Task<string> RefusalAsync(HttpResponseMessage res, CancellationToken token)
    {
        try
        {
            var body = await res.Content.ReadFromJsonAsync<JsonElement>(token).ConfigureAwait(false);
            if (body.ValueKind == JsonValueKind.Object)
            {
                var message = Text(body, "message");
                if (message.Length == 0) message = Text(body, "error");
                if (message.Length > 0) return message;
            }
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException or HttpRequestException or IOException) { }
        return $"Rain AI is not available right now (server answered {(int)res.StatusCode}).";
    }

    /// <summary>A string property of a JSON object, or "" when it is missing or not a string.</summary>
    private static string Text(JsonElement o, string name) =>
        o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    /// <summary>A whole-number property of a JSON object, or 0 when it is missing or not a number.</summary>
    private static int Number(JsonElement o, string name) =>
        o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? n : 0;
}
