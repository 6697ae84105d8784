using System.Reflection;

namespace Zendetec.Connectivitizer.Client.Platform;

/// <summary>
/// A refusal or failure of the platform (HTTP API or signaling), with its error code.
/// </summary>
public sealed class PlatformException(string errorCode, string message, Exception? innerException = null)
    : Exception(message, innerException)
{
    public string ErrorCode { get; } = errorCode;

    /// <summary>How long the platform asked to wait before trying again, when it said.</summary>
    public TimeSpan? RetryAfter { get; init; }

    /// <summary>The oldest protocol the platform still speaks, on PROTOCOL_UNSUPPORTED.</summary>
    public int? MinProtocol { get; init; }
}

public static class SdkInfo
{
    /// <summary>The library's version as AssemblyInfo.cs gives it, without build metadata.</summary>
    public static string Version { get; } =
        typeof(SdkInfo).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0]
        ?? "0.0.0";
}
