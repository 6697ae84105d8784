/*
 * Declares immutable records describing a device UI manifest and session, plus a message-only
 * exception for device UI failures.
 */
namespace Zendetec.Connectivitizer.Client;

public sealed record DeviceUiManifest(string Name, string Entry, string Version);

public sealed record DeviceUiSessionInfo(string DeviceName, bool Direct, bool EndToEndEncrypted);

public sealed class DeviceUiException(string message) : Exception(message);
