using System.Buffers;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Zendetec.Connectivitizer.Protocol;

namespace Zendetec.Connectivitizer.Client;

/// <summary>A localhost browser address that is a device's own screen. Every request on it goes to the device. The entry page gets a small bridge script added to it. Only the browser that opened the launch address gets an answer.</summary>
public sealed class DeviceUiViewer : IAsyncDisposable
{
    public DeviceUiViewer(Func<CancellationToken, Task<Stream>> openStream, DeviceUiManifest manifest, DeviceUiSessionInfo info)
    {
        _openStream = openStream;
        _manifest = manifest;
        _info = info;
        // 32 random bytes give a 64-character lowercase hex key, fresh for every viewer.
        _token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
        // Port 0 lets the system pick a free loopback port. Nothing outside this machine can
        // connect.
        _listener = new TcpListener(IPAddress.Loopback, 0);
        _listener.Start();
        LocalEndPoint = (IPEndPoint)_listener.LocalEndpoint;
        // The Host header must match this exact text, so a request that names the same port
        // another way is refused.
        _authority = $"127.0.0.1:{LocalEndPoint.Port}";
        // The port keeps two viewers that are open at once from sharing a cookie.
        CookieName = $"cz_ui_{LocalEndPoint.Port}";
        _acceptLoop = Task.Run(AcceptLoopAsync);
    }

    /// <summary>Where the viewer is listening.</summary>
    public IPEndPoint LocalEndPoint { get; }

    /// <summary>The address to open. It carries the key that the viewer's cookie is set from.</summary>
    public Uri LaunchUrl => new($"http://{_authority}/.cz-host/open?t={_token}");

    /// <summary>The name of the cookie that carries the key for this viewer.</summary>
    internal string CookieName { get; }

    private async Task AcceptLoopAsync()
    {
        try
        {
            while (!_stop.IsCancellationRequested)
            {
                var socket = await _listener.AcceptTcpClientAsync(_stop.Token).ConfigureAwait(false);
                _ = Task.Run(() => ServeAsync(socket));
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or SocketException or ObjectDisposedException)
        {
            // Stopping is why it stopped.
        }
    }

    private async Task ServeAsync(TcpClient socket)
    {
        using (socket)
        {
            try
            {
                socket.NoDelay = true;
                var browser = socket.GetStream();
                var request = await ReadHeadAsync(browser, _stop.Token).ConfigureAwait(false);
                if (request is null)
                {
                    return;
                }
                var headers = request.Value.Head;
                var refusal = Refusal(headers);
                if (refusal is not null)
                {
                    await WriteAnswerAsync(browser, 403, "Forbidden", "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(refusal), null).ConfigureAwait(false);
                    return;
                }
                var path = headers.Target.Split('?', 2)[0];
                if (path == "/.cz-host/open")
                {
                    // The key becomes a cookie, and the browser goes on to the entry page at an address that does not carry it.
                    await WriteAnswerAsync(browser, 302, "Found", "text/plain; charset=utf-8", [], $"Location: {_manifest.Entry}\r\nSet-Cookie: {CookieName}={_token}; Path=/; HttpOnly; SameSite=Strict\r\n").ConfigureAwait(false);
                    return;
                }
                if (path == "/.cz-host/hello")
                {
                    await WriteAnswerAsync(browser, 200, "OK", "application/json", HelloJson(), null).ConfigureAwait(false);
                    return;
                }
                if (path.StartsWith("/.cz-host/", StringComparison.Ordinal))
                {
                    // Host routes never reach the device.
                    await WriteAnswerAsync(browser, 404, "Not Found", "text/plain; charset=utf-8", [], null).ConfigureAwait(false);
                    return;
                }
                await ProxyAsync(browser, headers, request.Value.Remainder).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException or ObjectDisposedException)
            {
                // One connection going wrong ends only that connection.
            }
        }
    }

    /// <summary>Why a request must not be answered: it is not for this address, it comes from another site, or it does not carry the key.</summary>
    private string? Refusal(HttpHead request)
    {
        // A Host check that fails refuses the request before the key is even looked at.
        if (!string.Equals(request.Header("Host"), _authority, StringComparison.OrdinalIgnoreCase))
        {
            return "This address is not served here.";
        }
        // Only this address's own pages may ask it anything.
        var origin = "http://" + _authority;
        var sent = request.Header("Origin");
        // A missing Origin is let through, because plain navigations and GETs often carry none.
        // Only an Origin that differs is refused.
        if (sent is not null && !string.Equals(sent, origin, StringComparison.OrdinalIgnoreCase))
        {
            return "Requests from other sites are not accepted.";
        }
        var site = request.Header("Sec-Fetch-Site");
        // "none" is what a browser sends for an address typed or opened by hand, which is how the
        // launch address arrives.
        if (site is not null && !site.Equals("same-origin", StringComparison.OrdinalIgnoreCase) && !site.Equals("none", StringComparison.OrdinalIgnoreCase))
        {
            return "Requests from other sites are not accepted.";
        }
        var from = request.Header("Referer");
        // The bare origin and anything under it count as this address. A look-alike prefix such as
        // the same origin with an extra port digit does not, because of the trailing slash.
        if (from is not null && !from.Equals(origin, StringComparison.OrdinalIgnoreCase) && !from.StartsWith(origin + "/", StringComparison.OrdinalIgnoreCase))
        {
            return "Requests from other sites are not accepted.";
        }
        var path = request.Target.Split('?', 2)[0];
        // Only the open route takes the key from the query's t parameter. Every other path must
        // carry it in this viewer's cookie.
        var offered = path == "/.cz-host/open"
            ? request.Target.Split('?', 2) is [_, var search] ? search.Split('&').FirstOrDefault(part => part.StartsWith("t=", StringComparison.Ordinal))?.Substring(2) : null
            : CookieValue(request.Header("Cookie"));
        // FixedTimeEquals takes the same time whatever the bytes hold, and returns false at once
        // when the lengths differ.
        if (offered is null || !CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(offered), Encoding.ASCII.GetBytes(_token)))
        {
            return "Open the address that cz printed: this page belongs to the browser it was opened in.";
        }
        return null;
    }

    private string? CookieValue(string? header)
    {
        if (header is null)
        {
            return null;
        }
        foreach (var pair in header.Split(';'))
        {
            var trimmed = pair.Trim();
            if (trimmed.StartsWith(CookieName + "=", StringComparison.Ordinal))
            {
                // The first cookie with this viewer's name wins. Cookies for other ports' viewers
                // are skipped by name.
                return trimmed[(CookieName.Length + 1)..];
            }
        }
        return null;
    }

    /// <summary>What the page reads about the device it is shown for and about the host that shows it.</summary>
    private byte[] HelloJson()
    {
        using var document = new MemoryStream();
        using (var json = new Utf8JsonWriter(document))
        {
            json.WriteStartObject();
            json.WriteStartObject("device");
            json.WriteString("name", _info.DeviceName);
            json.WriteString("title", _manifest.Name);
            json.WriteString("path", _info.Direct ? "direct" : "relayed");
            json.WriteBoolean("endToEndEncrypted", _info.EndToEndEncrypted);
            json.WriteEndObject();
            json.WriteStartObject("host");
            json.WriteString("name", "cz");
            json.WriteString("platform", "desktop");
            json.WriteEndObject();
            json.WriteEndObject();
        }
        return document.ToArray();
    }

    private async Task ProxyAsync(NetworkStream browser, HttpHead request, byte[] rest)
    {
        // Only an Upgrade to websocket is treated as a tunnel. Any other Upgrade value goes
        // through as a plain request.
        var upgrade = request.Header("Upgrade") is { } upgradeTo && upgradeTo.Equals("websocket", StringComparison.OrdinalIgnoreCase);
        var path = request.Target.Split('?', 2)[0];
        // The query is ignored when matching the entry path. A HEAD, or an upgrade on that path,
        // goes through unchanged.
        var entry = !upgrade && request.Method == "GET" && path == _manifest.Entry;
        // One fresh connection to the device per request.
        await using var device = await _openStream(_stop.Token).ConfigureAwait(false);
        var asked = new StringBuilder();
        asked.Append(request.Method).Append(' ').Append(request.Target).Append(" HTTP/1.1\r\n");
        // The device sees its own name as Host, never the loopback address.
        asked.Append("Host: ").Append(_info.DeviceName).Append("\r\n");
        foreach (var (name, value) in request.Headers)
        {
            if (!DroppedRequestHeaders.Contains(name))
            {
                asked.Append(name).Append(": ").Append(value).Append("\r\n");
            }
        }
        // Identity only: nothing here undoes a content encoding, and the entry page is rewritten as text.
        asked.Append("Accept-Encoding: identity\r\n");
        // Connection: close makes the device end its stream after one answer, which marks the end
        // of a body that has no declared length.
        asked.Append(upgrade ? "Connection: Upgrade\r\n" : "Connection: close\r\n");
        asked.Append("\r\n");
        await device.WriteAsync(Encoding.Latin1.GetBytes(asked.ToString()), _stop.Token).ConfigureAwait(false);
        if (rest.Length > 0)
        {
            await device.WriteAsync(rest, _stop.Token).ConfigureAwait(false);
        }
        await device.FlushAsync(_stop.Token).ConfigureAwait(false);
        // The browser-to-device copy starts before the device's answer is read, so a request body
        // or WebSocket frames that arrive after the head keep flowing. It has no limit and runs
        // until the browser side closes, goes idle or the viewer stops.
        var backward = CopyAsync(browser, device, null);
        var answer = await ReadHeadAsync(device, _stop.Token).ConfigureAwait(false);
        if (answer is null)
        {
            await WriteAnswerAsync(browser, 502, "Bad Gateway", "text/plain; charset=utf-8", "The device closed the connection without an answer."u8.ToArray(), null).ConfigureAwait(false);
            return;
        }
        var (response, body) = answer.Value;
        // A 101 answer is passed on exactly as the device wrote it, with none of this host's
        // headers, and both sides are then copied raw.
        if (upgrade && response.Status == 101)
        {
            await browser.WriteAsync(response.Raw, _stop.Token).ConfigureAwait(false);
            if (body.Length > 0)
            {
                await browser.WriteAsync(body, _stop.Token).ConfigureAwait(false);
            }
            var forward = CopyAsync(device, browser, null);
            // Whichever side ends first ends the tunnel, and the device stream is disposed on
            // return.
            await Task.WhenAny(backward, forward).ConfigureAwait(false);
            return;
        }
        // A non-200 answer for the entry page is passed through like any other answer, with no
        // script added.
        if (entry && response.Status == 200)
        {
            var page = await ReadBodyAsync(device, response, body, MaxPageBytes, _stop.Token).ConfigureAwait(false);
            if (page is null)
            {
                await WriteAnswerAsync(browser, 502, "Bad Gateway", "text/plain; charset=utf-8", Encoding.UTF8.GetBytes($"The device's page is larger than {MaxPageBytes / (1024 * 1024)} MB, which is the most a device's screen may be."), null).ConfigureAwait(false);
                return;
            }
            var contentType = response.Header("Content-Type") ?? "text/html; charset=utf-8";
            // The answer gets a new Content-Length for the page as it grew. The device's transfer
            // headers are not copied, because the body is sent whole and already dechunked.
            await WriteAnswerAsync(browser, 200, "OK", contentType, WithShim(page), PageHeaders()).ConfigureAwait(false);
            return;
        }
        var headerBlock = new StringBuilder();
        headerBlock.Append("HTTP/1.1 ").Append(response.Status.ToString(CultureInfo.InvariantCulture)).Append(' ').Append(response.Reason).Append("\r\n");
        foreach (var (name, value) in response.Headers)
        {
            if (!DroppedResponseHeaders.Contains(name))
            {
                headerBlock.Append(name).Append(": ").Append(value).Append("\r\n");
            }
        }
        // The device's Content-Length or Transfer-Encoding stays, so its body goes out in the
        // framing it was sent in, chunked or not.
        headerBlock.Append(PageHeaders()).Append(CommonHeaders()).Append("\r\n");
        await browser.WriteAsync(Encoding.Latin1.GetBytes(headerBlock.ToString()), _stop.Token).ConfigureAwait(false);
        var length = long.TryParse(response.Header("Content-Length"), NumberStyles.None, CultureInfo.InvariantCulture, out var declared) ? declared : (long?)null;
        // These answers carry no body whatever length they declare. Waiting for one would stall
        // the copy.
        if (request.Method == "HEAD" || response.Status is 204 or 304)
        {
            length = 0;
        }
        // Only the declared length is forwarded from what came in with the head. For example, with
        // Content-Length 10 and 25 bytes already read, 10 go out and the copy below gets a limit
        // of 0. With no declared length, everything read so far goes out.
        var sent = Math.Min(body.Length, length ?? long.MaxValue);
        if (sent > 0)
        {
            await browser.WriteAsync(body.AsMemory(0, (int)sent), _stop.Token).ConfigureAwait(false);
        }
        // A null length stays null here, so the rest is copied until the device closes. That works
        // because the device was asked for Connection: close.
        await CopyAsync(device, browser, length - sent).ConfigureAwait(false);
        await browser.FlushAsync(_stop.Token).ConfigureAwait(false);
    }

    /// <summary>The few things every answer this host writes carries: it is one request and one connection, and no cache is asked to keep anything of it.</summary>
    private string CommonHeaders() =>
        "Connection: close\r\nCache-Control: no-store\r\nReferrer-Policy: no-referrer\r\nX-Content-Type-Options: nosniff\r\n";

    /// <summary>The policy every page served here gets, in place of the device's own.</summary>
    private string PageHeaders() =>
        "Content-Security-Policy: default-src 'none'; script-src 'unsafe-inline'; style-src 'unsafe-inline'; img-src data: blob: https:; media-src data: blob: https:; font-src data: https:; connect-src 'self' ws://" + _authority + " https: wss:; frame-src https:; worker-src blob:; base-uri 'none'; form-action 'none'; frame-ancestors 'none'\r\nX-Frame-Options: DENY\r\nPermissions-Policy: camera=(self), microphone=(self), geolocation=(self), display-capture=()\r\n";

    /// <summary>The entry page with the bridge script inserted right after its <c>&lt;head&gt;</c> tag, or after <c>&lt;html&gt;</c> or the doctype where it has none, or at the very start.</summary>
    internal static byte[] WithShim(byte[] page)
    {
        // Latin-1 maps every byte to one character and back, so a page in any ASCII-based charset
        // keeps its bytes; the markers searched for and the script are ASCII.
        var text = Encoding.Latin1.GetString(page);
        var carrier = text.IndexOf("<head", StringComparison.OrdinalIgnoreCase);
        var insertAfter = 0;
        if (carrier >= 0 && text.IndexOf('>', carrier) is var end && end >= 0)
        {
            insertAfter = end + 1;
        }
        else if (text.IndexOf("<html", StringComparison.OrdinalIgnoreCase) is var html && html >= 0 && text.IndexOf('>', html) is var wrote && wrote >= 0)
        {
            insertAfter = wrote + 1;
        }
        else if (text.StartsWith("<!doctype", StringComparison.OrdinalIgnoreCase) && text.IndexOf('>') is var declared && declared >= 0)
        {
            insertAfter = declared + 1;
        }
        var glue = string.Join("\n",
        [
            "<script>",
            "(function () {",
            "  var bridge = {",
            "    fetch: function (path, init) { return fetch(path, init); },",
            "    webSocket: function (path, protocols) {",
            "      var url = new URL(path, location.href);",
            "      url.protocol = 'ws:';",
            "      var socket = protocols === undefined ? new WebSocket(url) : new WebSocket(url, protocols);",
            "      socket.binaryType = 'arraybuffer';",
            "      return socket;",
            "    },",
            // Filled from /.cz-host/hello once this script runs.
            "    device: null,",
            "    host: { name: 'cz', platform: 'desktop' },",
            "    close: function () { window.close(); },",
            "    setTheme: function (theme) {",
            "      var meta = document.querySelector('meta[name=\"theme-color\"]');",
            "      if (!theme || typeof theme.background !== 'string') { if (meta) meta.remove(); return; }",
            "      if (!meta) { meta = document.createElement('meta'); meta.name = 'theme-color'; document.head.appendChild(meta); }",
            "      meta.content = theme.background;",
            "    }",
            "  };",
            "  bridge.ready = fetch('/.cz-host/hello').then(function (r) { return r.json(); }).then(function (hello) {",
            "    bridge.device = hello.device;",
            "    return hello.device;",
            "  });",
            "  window.connectivitizer = bridge;",
            "})();",
            "</script>",
        ]);
        var carrier2 = text.Insert(insertAfter, glue);
        return Encoding.Latin1.GetBytes(carrier2);
    }

    private async Task WriteAnswerAsync(Stream browser, int status, string reason, string contentType, byte[] body, string? extraHeaders)
    {
        var head = $"HTTP/1.1 {status} {reason}\r\nContent-Type: {contentType}\r\nContent-Length: {body.Length}\r\n{extraHeaders}{CommonHeaders()}\r\n";
        await browser.WriteAsync(Encoding.Latin1.GetBytes(head), _stop.Token).ConfigureAwait(false);
        await browser.WriteAsync(body, _stop.Token).ConfigureAwait(false);
        await browser.FlushAsync(_stop.Token).ConfigureAwait(false);
    }

    /// <summary>Copies bytes from one stream to another, up to the end of the stream or up to a count. It gives up once nothing has arrived for the idle timeout.</summary>
    private async Task CopyAsync(Stream from, Stream to, long? limit)
    {
        var bytes = new byte[32 * 1024];
        var left = limit ?? long.MaxValue;
        try
        {
            while (left > 0)
            {
                // A new timeout is made for each read, so the two minutes measure a gap between
                // reads, not the whole transfer.
                using var idle = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
                idle.CancelAfter(IdleTimeout);
                // The Math.Min keeps the int cast within the buffer's size even when the limit is
                // huge.
                var read = await from.ReadAsync(bytes.AsMemory(0, (int)Math.Min(bytes.Length, left)), idle.Token).ConfigureAwait(false);
                if (read == 0)
                {
                    return;
                }
                // Writes use only the stop token. The idle timeout applies to reads alone.
                await to.WriteAsync(bytes.AsMemory(0, read), _stop.Token).ConfigureAwait(false);
                await to.FlushAsync(_stop.Token).ConfigureAwait(false);
                left -= read;
            }
        }
        catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException or ObjectDisposedException)
        {
            // Where a copied connection ends is not a failure of it.
        }
    }

    /// <summary>A request's or an answer's head and whatever of its body came in with it. It is nothing where no complete head arrives.</summary>
    private static async Task<(HttpHead Head, byte[] Remainder)?> ReadHeadAsync(Stream stream, CancellationToken cancellationToken)
    {
        var buffer = new byte[4096];
        var filled = 0;
        while (true)
        {
            var end = buffer.AsSpan(0, filled).IndexOf("\r\n\r\n"u8);
            if (end >= 0)
            {
                var raw = buffer[..(end + 4)];
                var lines = Encoding.Latin1.GetString(raw, 0, end).Split("\r\n");
                // Splitting into at most three parts keeps a reason phrase with spaces whole.
                var start = lines[0].Split(' ', 3);
                if (start.Length < 2)
                {
                    throw new IOException("Not HTTP.");
                }
                var headers = new List<(string Name, string Value)>();
                foreach (var line in lines.Skip(1))
                {
                    var colon = line.IndexOf(':');
                    if (colon > 0)
                    {
                        headers.Add((line[..colon].Trim(), line[(colon + 1)..].Trim()));
                    }
                }
                // The bytes after the blank line belong to the body, and the caller has to send
                // them on first.
                return (new HttpHead { Raw = raw, StartLine = start, Headers = headers }, buffer[(end + 4)..filled]);
            }
            if (filled == buffer.Length)
            {
                // The buffer doubles from 4 KB up to 64 KB. A head that still has not ended at
                // that size is refused.
                if (buffer.Length >= 64 * 1024)
                {
                    throw new IOException("The headers are too large.");
                }
                Array.Resize(ref buffer, buffer.Length * 2);
            }
            var read = await stream.ReadAsync(buffer.AsMemory(filled), cancellationToken).ConfigureAwait(false);
            if (read == 0)
            {
                // A stream that ends before the blank line yields nothing, even when part of a
                // head was read.
                return null;
            }
            filled += read;
        }
    }

    /// <summary>An answer's whole body, kept under a limit, whatever transfer it travelled in. That is its declared length, or a chunked body taken through its ending chunk. Where neither applies, it is the rest of the stream.</summary>
    private static async Task<byte[]?> ReadBodyAsync(Stream stream, HttpHead head, byte[] rest, int limit, CancellationToken cancellationToken)
    {
        using var raw = new MemoryStream();
        raw.Write(rest);
        var transfer = head.Header("Transfer-Encoding");
        var chunked = transfer is not null && transfer.Contains("chunked", StringComparison.OrdinalIgnoreCase);
        // A chunked answer's Content-Length is ignored, so the two cannot disagree about where the
        // body ends.
        var length = chunked ? null : long.TryParse(head.Header("Content-Length"), NumberStyles.None, CultureInfo.InvariantCulture, out var declared) ? declared : (long?)null;
        if (length > limit)
        {
            return null;
        }
        // Chunk headers are more bytes of the same body, so the raw limit has headroom for them and the dechunked one is what really decides.
        var most = length ?? (chunked ? limit * 2L + 4096 : limit);
        var bytes = new byte[32 * 1024];
        // Reading stops at the declared length, at the last empty chunk, or when the stream ends,
        // whichever comes first.
        while ((length is null || raw.Length < length) && !(chunked && EndsWithNothing(raw)))
        {
            var read = await stream.ReadAsync(bytes, cancellationToken).ConfigureAwait(false);
            if (read == 0)
            {
                break;
            }
            raw.Write(bytes, 0, read);
            if (raw.Length > most)
            {
                return null;
            }
        }
        var body = raw.ToArray();
        // Bytes past the declared length came in with the head or the last read and are not part
        // of this body.
        if (length is { } exact && body.Length > exact)
        {
            body = body[..(int)exact];
        }
        if (chunked)
        {
            body = Dechunk(body);
        }
        return body.Length > limit ? null : body;
    }

    /// <summary>An HTTP/1.1 chunked body, taken to its end, with the size lines removed. A size line that cannot be read throws an exception.</summary>
    private static byte[] Dechunk(byte[] chunked)
    {
        using var body = new MemoryStream();
        var at = 0;
        while (at < chunked.Length)
        {
            var line = chunked.AsSpan(at).IndexOf("\r\n"u8);
            if (line < 0)
            {
                break;
            }
            var size = Encoding.ASCII.GetString(chunked, at, line).Split(';')[0].Trim();
            // A size that is not hex, or that is too big for an int, makes this throw. Chunk
            // extensions after ';' are ignored.
            if (!int.TryParse(size, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var length) || length < 0)
            {
                throw new IOException("The device's answer is not chunked the way it says.");
            }
            at += line + 2;
            if (length == 0)
            {
                break;
            }
            // A chunk cut short by the stream running out is kept.
            var take = Math.Min(length, chunked.Length - at);
            body.Write(chunked, at, take);
            // The extra 2 steps over the CRLF that ends each chunk's data.
            at += take + 2;
        }
        return body.ToArray();
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling before Stop lets the accept loop see the cancellation, so it ends quietly.
        await _stop.CancelAsync().ConfigureAwait(false);
        _listener.Stop();
        try
        {
            await _acceptLoop.ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is OperationCanceledException or SocketException or ObjectDisposedException)
        {
            // Being disposed here is why it stopped.
        }
        // The token source is disposed only after the accept loop is done with it.
        _stop.Dispose();
    }

    /// <summary>An answer's or a request's own head. It holds the first line split into parts, and the header lines as names and values with the colon and surrounding spaces removed.</summary>
    private sealed class HttpHead
    {
        public required byte[] Raw { get; init; }
        public required string[] StartLine { get; init; }
        public required List<(string Name, string Value)> Headers { get; init; }

        public string Method => StartLine[0];
        public string Target => StartLine[1];
        /// <summary>
        /// A start line whose second part is not a number gives status 0, which matches none of the
        /// statuses checked here.
        /// </summary>
        public int Status => int.TryParse(StartLine[1], NumberStyles.None, CultureInfo.InvariantCulture, out var status) ? status : 0;
        public string Reason => StartLine.Length > 2 ? StartLine[2] : "";

        public string? Header(string name)
        {
            foreach (var (headerName, value) in Headers)
            {
                if (headerName.Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    return value;
                }
            }
            return null;
        }
    }

    private readonly Func<CancellationToken, Task<Stream>> _openStream;
    private readonly DeviceUiManifest _manifest;
    private readonly DeviceUiSessionInfo _info;
    private readonly TcpListener _listener;
    private readonly Task _acceptLoop;
    private readonly CancellationTokenSource _stop = new();
    private readonly string _token;
    private readonly string _authority;

    /// <summary>The largest entry page this viewer takes from a device.</summary>
    private const int MaxPageBytes = 2 * 1024 * 1024;

    /// <summary>A connection that says nothing for this long is beside the point.</summary>
    private static readonly TimeSpan IdleTimeout = TimeSpan.FromMinutes(2);

    /// <summary>The request headers that belong to the browser's side of this address, not the device's: the viewer's own gate's business and the connection's.</summary>
    private static readonly HashSet<string> DroppedRequestHeaders = new(StringComparer.OrdinalIgnoreCase)
    {
        "Host", "Cookie", "Connection", "Keep-Alive", "Proxy-Connection", "Accept-Encoding", "Origin", "Referer",
        "Sec-Fetch-Site", "Sec-Fetch-Mode", "Sec-Fetch-Dest", "Sec-Fetch-User",
    };

    /// <summary>The device's connection and policy headers. The viewer writes its own in their place.</summary>
    private static readonly HashSet<string> DroppedResponseHeaders = new(StringComparer.OrdinalIgnoreCase)
    {
        "Connection", "Keep-Alive", "Set-Cookie", "Content-Security-Policy", "Content-Security-Policy-Report-Only", "X-Frame-Options",
        "Cache-Control", "Referrer-Policy", "X-Content-Type-Options",
    };

    /// <summary>A member's string value, or nothing where the member is missing or is not a string.</summary>
    internal static string? ReadJsonMember(JsonElement root, string member) =>
        root.TryGetProperty(member, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>Whether a chunked body read so far ends with its last, empty chunk.</summary>
    internal static bool EndsWithNothing(MemoryStream stream) =>
        stream.Length >= 5 && stream.GetBuffer().AsSpan(0, (int)stream.Length).EndsWith("0\r\n\r\n"u8);

    /// <summary>
    /// Each call opens its own connection to the device, and the stream is disposed when the
    /// manifest is read.
    /// </summary>
    public static async Task<DeviceUiManifest> ReadManifestAsync(Func<CancellationToken, Task<Stream>> openStream, CancellationToken cancellationToken = default)
    {
        // A device that brings a screen of its own answers this address. A 404 means it brings none.
        await using var device = await openStream(cancellationToken).ConfigureAwait(false);
        // The request is fixed ASCII with identity encoding, so the body arrives unencoded.
        var ask = Encoding.ASCII.GetBytes("GET /.cz/ui.json HTTP/1.1\r\nHost: device\r\nAccept: application/json\r\nAccept-Encoding: identity\r\nConnection: close\r\n\r\n");
        await device.WriteAsync(ask, cancellationToken).ConfigureAwait(false);
        await device.FlushAsync(cancellationToken).ConfigureAwait(false);
        var answer = await ReadHeadAsync(device, cancellationToken).ConfigureAwait(false)
            ?? throw new DeviceUiException("The device closed the connection without an answer.");
        var (response, body) = answer;
        if (response.Status is 404)
        {
            throw new DeviceUiException("This device brings no screen of its own (no /.cz/ui.json on this service).");
        }
        if (response.Status != 200)
        {
            throw new DeviceUiException($"The device answered {response.Status} for /.cz/ui.json.");
        }
        // The manifest is capped at 64 KB, whatever its framing.
        var document = await ReadBodyAsync(device, response, body, 64 * 1024, cancellationToken).ConfigureAwait(false)
            ?? throw new DeviceUiException("The device's manifest is larger than a manifest may be.");
        try
        {
            using var json = JsonDocument.Parse(document);
            if (json.RootElement.ValueKind != JsonValueKind.Object)
            {
                throw new DeviceUiException("The device's manifest is not a JSON object.");
            }
            var root = json.RootElement;
            // The name falls back to "Device" when it is missing, not a string or empty, and is
            // cut to 60 characters.
            var name = ReadJsonMember(root, "name") is { Length: > 0 } named ? named.Trim() : "Device";
            if (name.Length > 60)
            {
                name = name[..60];
            }
            var entry = ReadJsonMember(root, "entry") is { Length: > 0 } pointed ? pointed : "/.cz/ui.html";
            // The entry must be an absolute path on the device. It may not start with "//",
            // contain a backslash, "://", whitespace or control characters, or point into the
            // host's own routes, which are never proxied.
            if (!entry.StartsWith('/') || entry.StartsWith("//", StringComparison.Ordinal) || entry.Contains('\\') || entry.Contains("://", StringComparison.Ordinal) || entry.Any(character => char.IsControl(character) || char.IsWhiteSpace(character)) || entry.StartsWith("/.cz-host/", StringComparison.Ordinal))
            {
                throw new DeviceUiException("The manifest's entry has to be a path on the device, such as /.cz/ui.html.");
            }
            var version = ReadJsonMember(root, "version");
            return new DeviceUiManifest(name, entry, version);
        }
        catch (JsonException)
        {
            // Any parse failure becomes the same DeviceUiException the caller already handles.
            throw new DeviceUiException("The device's manifest is not valid JSON.");
        }
    }
}
