/*
 * Turns a parsed subscription into a sing-box JSON config. It picks endpoints, builds one vless
 * outbound per endpoint, and groups them under a urltest outbound tagged "proxy" that is also the
 * route's final outbound. Direct domains and IPs from the subscription become rules to the
 * "direct" outbound. Host mappings feed a hosts DNS server, direct domains resolve through local
 * DNS, and all other names go to DNS over HTTPS reached through the proxy. Traffic enters through
 * a tun inbound.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using CyviFen.Client.Models;

namespace CyviFen.Client.Services;

/// <summary>Конфиг sing-box (1.12+) из разобранной подписки: tun, vless-серверы и маршруты.</summary>
public static class SingBoxConfigBuilder
{
    public static string Build(ParsedSubscription sub, string logPath, string? preferredCountry = null,
        bool localDirect = true)
    {
        // The country is matched as a case-insensitive substring of the remark; for example,
        // "герм" picks "Германия".
        var chosen = string.IsNullOrWhiteSpace(preferredCountry)
            ? sub.Endpoints
            : sub.Endpoints.Where(e => e.Remark?.Contains(preferredCountry, StringComparison.OrdinalIgnoreCase) == true).ToList();
        // If no remark matches, all endpoints are used rather than failing.
        if (chosen.Count == 0)
            chosen = sub.Endpoints;
        // This throws only for a subscription with no endpoints at all.
        if (chosen.Count == 0)
            throw new InvalidOperationException("В подписке нет ни одного сервера. Обновите подписку в кабинете.");

        var outbounds = new JsonArray();
        var tags = new JsonArray();
        for (var i = 0; i < chosen.Count; i++)
        {
            // Tags are numbered from 1 in chosen order, for example vless-1 and vless-2.
            var tag = $"vless-{i + 1}";
            outbounds.Add(Vless(chosen[i], tag));
            tags.Add(tag);
        }
        // The urltest outbound chooses among every vless tag.
        outbounds.Add(new JsonObject { ["type"] = "urltest", ["tag"] = "proxy", ["outbounds"] = tags });
        outbounds.Add(new JsonObject { ["type"] = "direct", ["tag"] = "direct" });

        var dnsRules = new JsonArray();
        // Domains listed in DnsHosts resolve through the "hosts" server.
        AddRule(dnsRules, "domain", sub.DnsHosts.Keys, "server", "hosts");
        AddRule(dnsRules, "domain_suffix", sub.DirectDomains, "server", "local");

        var routeRules = new JsonArray
        {
            new JsonObject { ["action"] = "sniff" },
            new JsonObject { ["protocol"] = "dns", ["action"] = "hijack-dns" },
        };
        // With localDirect, private-range addresses go straight out and bypass the tunnel.
        if (localDirect)
            routeRules.Add(new JsonObject { ["ip_is_private"] = true, ["outbound"] = "direct" });
        // These rules come after sniff and DNS hijack, so a sniffed domain can match a suffix
        // here.
        AddRule(routeRules, "domain_suffix", sub.DirectDomains, "outbound", "direct");
        AddRule(routeRules, "ip_cidr", sub.DirectIps, "outbound", "direct");

        var hosts = new JsonObject();
        foreach (var (name, ip) in sub.DnsHosts)
            hosts[name] = ip;

        var config = new JsonObject
        {
            ["log"] = new JsonObject { ["level"] = "info", ["output"] = logPath, ["timestamp"] = true },
            ["dns"] = new JsonObject
            {
                ["servers"] = new JsonArray
                {
                    new JsonObject { ["type"] = "https", ["tag"] = "remote", ["server"] = "1.1.1.1", ["detour"] = "proxy" },
                    new JsonObject { ["type"] = "local", ["tag"] = "local" },
                    new JsonObject { ["type"] = "hosts", ["tag"] = "hosts", ["predefined"] = hosts },
                },
                ["rules"] = dnsRules,
                ["final"] = "remote",
            },
            ["inbounds"] = new JsonArray
            {
                new JsonObject
                {
                    // The tun interface gets a /30 address, and auto_route with strict_route sends
                    // system traffic into it.
                    ["type"] = "tun", ["tag"] = "tun-in", ["interface_name"] = "CyviFen",
                    ["address"] = new JsonArray("172.19.0.1/30"),
                    ["auto_route"] = true, ["strict_route"] = true, ["stack"] = "mixed",
                },
            },
            ["outbounds"] = outbounds,
            ["route"] = new JsonObject
            {
                ["rules"] = routeRules,
                ["final"] = "proxy",
                ["auto_detect_interface"] = true,
                ["default_domain_resolver"] = "local",
            },
        };
        return config.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    static JsonObject Vless(VlessEndpoint ep, string tag)
    {
        var o = new JsonObject
        {
            ["type"] = "vless", ["tag"] = tag, ["server"] = ep.Host, ["server_port"] = ep.Port, ["uuid"] = ep.Uuid,
        };
        // The flow key is written only when the link gives one.
        if (!string.IsNullOrEmpty(ep.Flow))
            o["flow"] = ep.Flow;

        // For Reality, an absent SNI, key or short id is written as JSON null, and the fingerprint
        // defaults to chrome.
        if (ep.Security.Equals("reality", StringComparison.OrdinalIgnoreCase))
            o["tls"] = new JsonObject
            {
                ["enabled"] = true,
                ["server_name"] = ep.Sni,
                ["utls"] = new JsonObject { ["enabled"] = true, ["fingerprint"] = ep.Fingerprint ?? "chrome" },
                ["reality"] = new JsonObject { ["enabled"] = true, ["public_key"] = ep.PublicKey, ["short_id"] = ep.ShortId },
            };
        else if (ep.Security.Equals("tls", StringComparison.OrdinalIgnoreCase))
        {
            // For plain TLS, the server name falls back to the host, and uTLS is added only with a
            // fingerprint; any other security value gets no tls block.
            var tls = new JsonObject { ["enabled"] = true, ["server_name"] = ep.Sni ?? ep.Host };
            if (!string.IsNullOrEmpty(ep.Fingerprint))
                tls["utls"] = new JsonObject { ["enabled"] = true, ["fingerprint"] = ep.Fingerprint };
            o["tls"] = tls;
        }

        // A non-tcp network such as ws becomes a transport type, while tcp gets no transport.
        if (!ep.Network.Equals("tcp", StringComparison.OrdinalIgnoreCase))
            o["transport"] = new JsonObject { ["type"] = ep.Network };
        return o;
    }

    /// <summary>Правило со списком; пустой список правило не даёт.</summary>
    static void AddRule(JsonArray rules, string match, IEnumerable<string> values, string targetKey, string target)
    {
        // An empty source list adds no rule, so for example no DirectIps means no ip_cidr rule.
        var list = new JsonArray(values.Select(v => (JsonNode?)v).ToArray());
        if (list.Count > 0)
            rules.Add(new JsonObject { [match] = list, [targetKey] = target });
    }
}
