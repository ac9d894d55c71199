using System.Text;
using System.Text.Json;
using CyviFen.Client.Models;

namespace CyviFen.Client.Services;

public sealed class ParsedSubscription
{
    /// <summary>
    /// Endpoints keep the order in which their lines appear in the body. The collections are
    /// get-only and are filled in place.
    /// </summary>
    public List<VlessEndpoint> Endpoints { get; } = new();
    public string? ProfileTitle { get; set; }
    public string? SupportUrl { get; set; }
    public string? Announce { get; set; }
    /// <summary>Домены, куда трафик идёт напрямую (мимо VPN).</summary>
    public List<string> DirectDomains { get; } = new();
    /// <summary>Точечные IP/CIDR для DirectList (напр. 203.0.113.10).</summary>
    public List<string> DirectIps { get; } = new();
    /// <summary>Локальные записи DNS для direct-доменов (host → IP).</summary>
    public Dictionary<string, string> DnsHosts { get; } = new(StringComparer.OrdinalIgnoreCase);
}

public static class SubscriptionParser
{
    public static ParsedSubscription Parse(string body)
    {
        var result = new ParsedSubscription();
        // Splitting on '\n' alone still handles CRLF bodies, because the Trim below removes the
        // trailing '\r'.
        var lines = body.Split('\n');

        foreach (var raw in lines)
        {
            var line = raw.Trim();
            if (string.IsNullOrEmpty(line))
                continue;

            // Prefixes are matched case-insensitively. If a header repeats, the last occurrence
            // wins.
            if (line.StartsWith("#profile-title:", StringComparison.OrdinalIgnoreCase))
                result.ProfileTitle = line["#profile-title:".Length..].Trim();
            else if (line.StartsWith("#support-url:", StringComparison.OrdinalIgnoreCase))
                result.SupportUrl = line["#support-url:".Length..].Trim();
            else if (line.StartsWith("#announce:", StringComparison.OrdinalIgnoreCase))
                result.Announce = line["#announce:".Length..].Trim();
            else if (line.StartsWith("vless://", StringComparison.OrdinalIgnoreCase))
            {
                // A vless line that fails to parse comes back null and is dropped without an
                // error.
                var ep = ParseVless(line);
                if (ep is not null)
                    result.Endpoints.Add(ep);
            }
            else if (line.StartsWith("incy://routing/", StringComparison.OrdinalIgnoreCase))
                ApplyIncyRouting(line, result);
        }

        // фолбэк на случай, если deeplink в подписке не отдал домен
        if (!result.DirectDomains.Contains("direct-host.example", StringComparer.OrdinalIgnoreCase))
            result.DirectDomains.Add("direct-host.example");
        // TryAdd keeps any mapping a routing link already set for these hosts, so the fallback
        // address only fills gaps.
        result.DnsHosts.TryAdd("direct-host.example", "203.0.113.10");
        result.DnsHosts.TryAdd("www.direct-host.example", "203.0.113.10");

        return result;
    }

    private static void ApplyIncyRouting(string deeplink, ParsedSubscription result)
    {
        var marker = deeplink.IndexOf("routing/", StringComparison.OrdinalIgnoreCase);
        if (marker < 0)
            return;

        var afterRouting = deeplink[(marker + "routing/".Length)..];
        var afterKey = afterRouting.IndexOf('/');
        if (afterKey < 0)
            return;

        var b64 = afterRouting[(afterKey + 1)..];
        try
        {
            // Decode or JSON errors jump to the catch. Entries added before the failure stay,
            // because the lists are changed in place as each element is read.
            var jsonBytes = Convert.FromBase64String(PadBase64(b64));
            var json = Encoding.UTF8.GetString(jsonBytes);
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            if (root.TryGetProperty("DirectSites", out var sites) && sites.ValueKind == JsonValueKind.Array)
            {
                foreach (var site in sites.EnumerateArray())
                {
                    // GetString returns null for a JSON null, which is skipped. It throws for
                    // numbers or objects, which ends processing of this link in the catch.
                    var raw = site.GetString();
                    if (string.IsNullOrWhiteSpace(raw))
                        continue;
                    var normalized = NormalizeDomainRule(raw);
                    if (normalized is not null && !result.DirectDomains.Contains(normalized, StringComparer.OrdinalIgnoreCase))
                        result.DirectDomains.Add(normalized);
                }
            }

            if (root.TryGetProperty("DirectIp", out var ips) && ips.ValueKind == JsonValueKind.Array)
            {
                foreach (var ip in ips.EnumerateArray())
                {
                    var v = ip.GetString();
                    // Entries starting with geoip: are dropped. Any other value is kept verbatim
                    // without IP or CIDR validation, and duplicates are removed
                    // case-insensitively.
                    if (string.IsNullOrWhiteSpace(v) || v.StartsWith("geoip:", StringComparison.OrdinalIgnoreCase))
                        continue;
                    if (!result.DirectIps.Contains(v, StringComparer.OrdinalIgnoreCase))
                        result.DirectIps.Add(v);
                }
            }

            if (root.TryGetProperty("DnsHosts", out var dnsHosts) && dnsHosts.ValueKind == JsonValueKind.Object)
            {
                // The indexer overwrites earlier entries, including ones from an earlier routing
                // link. A JSON null value becomes an empty string.
                foreach (var prop in dnsHosts.EnumerateObject())
                    result.DnsHosts[prop.Name] = prop.Value.GetString() ?? "";
            }
        }
        catch
        {
            // оставляем дефолтные direct-домены
        }
    }

    /// <summary>
    /// Returns the bare host, or null if the rule should be dropped. "domain:a.com" and
    /// "full:a.com" give "a.com", "geosite:x" gives null, and a plain "a.com" is returned
    /// unchanged. Any other prefix with a colon, such as "regexp:", gives null.
    /// </summary>
    private static string? NormalizeDomainRule(string raw)
    {
        raw = raw.Trim();
        if (raw.StartsWith("geosite:", StringComparison.OrdinalIgnoreCase))
            return null; // не используем сеть ради geosite — только явные домены
        if (raw.StartsWith("domain:", StringComparison.OrdinalIgnoreCase))
            return raw["domain:".Length..].Trim();
        if (raw.StartsWith("full:", StringComparison.OrdinalIgnoreCase))
            return raw["full:".Length..].Trim();
        if (raw.Contains(':'))
            return null; // другие inline-правила не поддерживаем
        return raw;
    }

    public static VlessEndpoint? ParseVless(string uri)
    {
        try
        {
            if (!uri.StartsWith("vless://", StringComparison.OrdinalIgnoreCase))
                return null;

            var body = uri["vless://".Length..];
            string? remark = null;
            var fragIdx = body.IndexOf('#');
            if (fragIdx >= 0)
            {
                remark = Uri.UnescapeDataString(body[(fragIdx + 1)..]);
                body = body[..fragIdx];
            }

            var queryIdx = body.IndexOf('?');
            var query = queryIdx >= 0 ? body[(queryIdx + 1)..] : "";
            var authority = queryIdx >= 0 ? body[..queryIdx] : body;

            // LastIndexOf makes the host part everything after the final '@', leaving any earlier
            // '@' in the uuid part.
            var at = authority.LastIndexOf('@');
            if (at < 0)
                return null;

            var uuid = authority[..at];
            var hostPort = authority[(at + 1)..];
            string host;
            int port;
            // Bracketed IPv6: for "[::1]:443", end is 4, host is "::1" and the port is read from
            // index 6. A missing ']' or port makes slicing or int.Parse throw, which returns null.
            if (hostPort.StartsWith('['))
            {
                var end = hostPort.IndexOf(']');
                host = hostPort[1..end];
                port = int.Parse(hostPort[(end + 2)..]);
            }
            else
            {
                // Without a colon, colon is -1 and the range ..-1 throws, so the endpoint is
                // rejected.
                var colon = hostPort.LastIndexOf(':');
                host = hostPort[..colon];
                port = int.Parse(hostPort[(colon + 1)..]);
            }

            // Missing keys yield null, except security, which defaults to "reality", and type,
            // which defaults to "tcp".
            var q = ParseQuery(query);
            return new VlessEndpoint
            {
                Uuid = uuid,
                Host = host,
                Port = port,
                Security = q.GetValueOrDefault("security", "reality"),
                Sni = q.GetValueOrDefault("sni"),
                Fingerprint = q.GetValueOrDefault("fp"),
                PublicKey = q.GetValueOrDefault("pbk"),
                ShortId = q.GetValueOrDefault("sid"),
                Flow = q.GetValueOrDefault("flow"),
                SpiderX = q.GetValueOrDefault("spx"),
                Network = q.GetValueOrDefault("type", "tcp"),
                Remark = remark

            };
        }
        catch
        {
            // Every parse failure, including bad percent escapes and non-numeric ports, is
            // reported as null so Parse can skip the line.
            return null;
        }
    }

    /// <summary>
    /// Keys are case-insensitive, and a repeated key keeps its last value. "a=b=c" splits at the
    /// first '=' into a → "b=c". A bare "flag" maps to "". Uri.UnescapeDataString does not turn '+'
    /// into a space.
    /// </summary>
    private static Dictionary<string, string> ParseQuery(string query)
    {
        var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrEmpty(query))
            return dict;

        foreach (var pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = pair.IndexOf('=');
            if (eq < 0)
            {
                dict[Uri.UnescapeDataString(pair)] = "";
                continue;
            }
            var key = Uri.UnescapeDataString(pair[..eq]);
            var val = Uri.UnescapeDataString(pair[(eq + 1)..]);
            dict[key] = val;
        }

        return dict;
    }

    private static string PadBase64(string s)
    {
        // Converts base64url to standard base64 and pads it. A length of 10 leaves remainder 2, so
        // "==" is added to make 12. A remainder of 1 gets three '=', which FromBase64String
        // rejects, so that input ends in the caller's catch.
        s = s.Trim().Replace('-', '+').Replace('_', '/');
        var mod = s.Length % 4;
        if (mod > 0)
            s += new string('=', 4 - mod);
        return s;
    }
}
