/*
 * Checks the subscription parser and the sing-box config builder against one sample body, then how
 * the VPN service behaves when the engine files are missing or altered. The body mixes header
 * lines, two usable vless links (one with a bracketed IPv6 host and a CRLF ending), one link
 * without a host that the parser drops, and a routing line carrying unpadded base64 JSON. The
 * parse result feeds Build, whose JSON output is checked node by node. The runtime tests use the
 * real paths from AppPaths, so they run in one collection and delete the files they create.
 */
using System.Text;
using System.Text.Json.Nodes;
using CyviFen.Client.Models;
using CyviFen.Client.Services;

namespace CyviFen.Client.Tests;

public sealed class SubscriptionTests
{
    /// <summary>
    /// TrimEnd('=') strips the base64 padding, so the parser has to accept unpadded routing data.
    /// </summary>
    static readonly string Body =
        "#profile-title: CyviFen\n" +
        "#support-url: https://support.example\n" +
        "vless://uuid-de@de.vpn.example:443?security=reality&sni=www.de.example&fp=firefox&pbk=PK1&sid=ab&flow=xtls-rprx-vision#%D0%93%D0%B5%D1%80%D0%BC%D0%B0%D0%BD%D0%B8%D1%8F\n" +
        "vless://uuid-nl@[2001:db8::1]:8443?security=tls&sni=nl.example&type=ws#NL%20Amsterdam\r\n" +
        "vless://no-host-here\n" +
        "incy://routing/onadd/" + Convert.ToBase64String(Encoding.UTF8.GetBytes(
            """{"DirectSites":["domain:a.example","full:b.example","geosite:ru","c.example"],"DirectIp":["198.51.100.0/24","geoip:ru"],"DnsHosts":{"a.example":"198.51.100.7"}}"""))
            .TrimEnd('=') + "\n";

    [Fact]
    public void ParserReadsHeadersServersAndRouting()
    {
        var sub = SubscriptionParser.Parse(Body);

        Assert.Equal("CyviFen", sub.ProfileTitle);
        Assert.Equal("https://support.example", sub.SupportUrl);
        Assert.Equal(2, sub.Endpoints.Count);
        var de = sub.Endpoints[0];
        // The remark is the link fragment after percent-decoding by the parser.
        Assert.Equal(("uuid-de", "de.vpn.example", 443, "Германия"), (de.Uuid, de.Host, de.Port, de.Remark));
        // Network falls back to tcp when the link has no type parameter.
        Assert.Equal(("reality", "PK1", "ab", "tcp"), (de.Security, de.PublicKey, de.ShortId, de.Network));
        var nl = sub.Endpoints[1];
        // The brackets around the IPv6 host are removed.
        Assert.Equal(("2001:db8::1", 8443, "NL Amsterdam", "ws"), (nl.Host, nl.Port, nl.Remark, nl.Network));

        // The domain: and full: prefixes are stripped and geosite: entries dropped; the last entry
        // appears nowhere in the body, so the parser adds it itself.
        Assert.Equal(["a.example", "b.example", "c.example", "direct-host.example"], sub.DirectDomains);
        // The geoip: entry is dropped, leaving only the literal CIDR.
        Assert.Equal(["198.51.100.0/24"], sub.DirectIps);
        Assert.Equal("198.51.100.7", sub.DnsHosts["a.example"]);
    }

    [Fact]
    public void BuilderMakesTunServersAndRoutes()
    {
        var sub = SubscriptionParser.Parse(Body);
        // With no server argument, every endpoint gets an outbound.
        var config = JsonNode.Parse(SingBoxConfigBuilder.Build(sub, "sing-box.log"))!;

        Assert.Equal("sing-box.log", (string?)config["log"]!["output"]);
        Assert.Equal("tun", (string?)config["inbounds"]![0]!["type"]);
        var de = config["outbounds"]![0]!;
        Assert.Equal(("vless", "de.vpn.example", 443, "uuid-de", "xtls-rprx-vision"),
            ((string?)de["type"], (string?)de["server"], (int)de["server_port"]!, (string?)de["uuid"], (string?)de["flow"]));
        Assert.Equal("www.de.example", (string?)de["tls"]!["server_name"]);
        Assert.Equal("firefox", (string?)de["tls"]!["utls"]!["fingerprint"]);
        Assert.Equal(("PK1", "ab"), ((string?)de["tls"]!["reality"]!["public_key"], (string?)de["tls"]!["reality"]!["short_id"]));
        // A tcp endpoint gets no transport block.
        Assert.Null(de["transport"]);
        // The third outbound groups the server outbounds by tags numbered in endpoint order.
        Assert.Equal(["vless-1", "vless-2"], config["outbounds"]![2]!["outbounds"]!.AsArray().Select(t => (string?)t));

        var dnsRules = config["dns"]!["rules"]!.AsArray();
        Assert.Equal("hosts", (string?)dnsRules[0]!["server"]);
        Assert.Contains("a.example", dnsRules[0]!["domain"]!.AsArray().Select(d => (string?)d));
        Assert.Equal("198.51.100.7", (string?)config["dns"]!["servers"]![2]!["predefined"]!["a.example"]);
        // DNS rules send DnsHosts domains to the hosts server first and everything else after them
        // to local.
        Assert.Equal("local", (string?)dnsRules[1]!["server"]);

        var rules = config["route"]!["rules"]!.AsArray();
        // By default a private-address rule is added, which localDirect false removes below.
        Assert.Contains(rules, r => r!["ip_is_private"] is not null);
        Assert.Contains(rules, r => r!["domain_suffix"]?.AsArray().Any(d => (string?)d == "b.example") == true && (string?)r["outbound"] == "direct");
        Assert.Contains(rules, r => (string?)r!["ip_cidr"]?[0] == "198.51.100.0/24" && (string?)r["outbound"] == "direct");
        Assert.Equal("proxy", (string?)config["route"]!["final"]);
    }

    [Fact]
    public void BuilderHonoursTheChosenServerAndLocalNetworkAndNeedsAServer()
    {
        var sub = SubscriptionParser.Parse(Body);
        // Lower-case "amsterdam" selects the endpoint whose remark contains Amsterdam.
        var config = JsonNode.Parse(SingBoxConfigBuilder.Build(sub, "sing-box.log", "amsterdam", localDirect: false))!;

        var outbounds = config["outbounds"]!.AsArray();
        // One server outbound plus the two outbounds the builder always adds; with both servers
        // there are four.
        Assert.Equal(3, outbounds.Count);
        Assert.Equal("2001:db8::1", (string?)outbounds[0]!["server"]);
        Assert.Equal("nl.example", (string?)outbounds[0]!["tls"]!["server_name"]);
        // Plain tls security gets no reality block.
        Assert.Null(outbounds[0]!["tls"]!["reality"]);
        Assert.Equal("ws", (string?)outbounds[0]!["transport"]!["type"]);
        Assert.DoesNotContain(config["route"]!["rules"]!.AsArray(), r => r!["ip_is_private"] is not null);

        // A country no server has falls back to all of them.
        Assert.Equal(4, JsonNode.Parse(SingBoxConfigBuilder.Build(sub, "sing-box.log", "Japan"))!["outbounds"]!.AsArray().Count);
        // A body without endpoints cannot produce a config and throws.
        Assert.Throws<InvalidOperationException>(() => SingBoxConfigBuilder.Build(SubscriptionParser.Parse("#profile-title: x"), "sing-box.log"));
    }
}

/// <summary>These create or look for the engine's files in AppPaths.RuntimeDir, so they don't run in parallel.</summary>
[Collection("runtime")]
public sealed class RuntimeTests
{
    [Fact]
    public async Task ConnectWithoutTheEngineEndsInErrorAndSaysWhatIsMissing()
    {
        // Precondition: no engine file exists, which the integrity test's cleanup ensures.
        Assert.False(File.Exists(AppPaths.SingBoxExe));
        using var vpn = new VpnService();
        var states = new List<VpnConnectionState>();
        vpn.StateChanged += () => states.Add(vpn.State);

        Assert.False(vpn.IsRuntimeReady(out var message));
        Assert.Contains("sing-box.exe", message);
        Assert.Contains("fetch-singbox.ps1", message);

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => vpn.ConnectAsync("#profile-title: x"));
        Assert.Equal(message, ex.Message);
        // Connect still raises Connecting before failing the readiness check, then Error.
        Assert.Equal([VpnConnectionState.Connecting, VpnConnectionState.Error], states);
        Assert.Equal(message, vpn.LastError);
        // The failure is also written to the shared log file.
        Assert.Contains("connect failed", File.ReadAllText(AppPaths.LogFile));
    }

    [Fact]
    public void IntegrityRefusesAnEngineChangedAfterTheFirstCheck()
    {
        Directory.CreateDirectory(AppPaths.RuntimeDir);
        // Text stands in for the binaries; the check only compares them with what it recorded at
        // first.
        File.WriteAllText(AppPaths.SingBoxExe, "engine v1");
        File.WriteAllText(AppPaths.WintunDll, "wintun");
        try
        {
            Assert.True(RuntimeIntegrity.Verify(out _));
            using var vpn = new VpnService();
            Assert.True(vpn.IsRuntimeReady(out _));

            File.WriteAllText(AppPaths.SingBoxExe, "engine v2");
            // Changing the engine after the first check makes it fail.
            Assert.False(RuntimeIntegrity.Verify(out var why));
            Assert.Contains("изменились", why);
            // The service reports the integrity check's reason word for word.
            Assert.False(vpn.IsRuntimeReady(out var message));
            Assert.Equal(why, message);
        }
        finally
        {
            // Deleting in finally keeps the missing-engine precondition true even when an
            // assertion fails.
            File.Delete(AppPaths.SingBoxExe);
            File.Delete(AppPaths.WintunDll);
        }
    }
}
