/*
 * Describes one VLESS server taken from a subscription and the connection states the VPN service
 * reports.
 */
namespace CyviFen.Client.Models;

/// <summary>Один сервер из строки vless:// подписки.</summary>
public sealed class VlessEndpoint
{
    public string Uuid { get; init; } = "";
    public string Host { get; init; } = "";
    public int Port { get; init; }
    /// <summary>
    /// An endpoint created without these values is built by SingBoxConfigBuilder as Reality over
    /// TCP.
    /// </summary>
    public string Security { get; init; } = "reality";
    public string? Sni { get; init; }
    public string? Fingerprint { get; init; }
    public string? PublicKey { get; init; }
    public string? ShortId { get; init; }
    public string? Flow { get; init; }
    public string? SpiderX { get; init; }
    public string Network { get; init; } = "tcp";
    public string? Remark { get; init; }
}

public enum VpnConnectionState { Disconnected, Connecting, Connected, Disconnecting, Error }
