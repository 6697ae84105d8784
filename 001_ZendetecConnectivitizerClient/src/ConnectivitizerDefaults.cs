/*
 * Supplies one static default URI for the relay API endpoint.
 */
namespace Zendetec.Connectivitizer.Client;

public static class ConnectivitizerDefaults
{
    public static Uri ApiUrl { get; } = new("https://api.relay.example/api/relay");
}
