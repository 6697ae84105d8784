using System.Text;
using QRCoder;

namespace Zendetec.Connectivitizer.Cli;

/// <summary>
/// A QR code of a text (a shared key, for the app to scan), for the terminal or as an SVG file.
/// The encoding is QRCoder's.
/// </summary>
internal sealed class QrCode
{
    private readonly QRCodeData _data;

    private QrCode(QRCodeData data) => _data = data;

    public static QrCode Encode(string text) =>
        new(new QRCodeGenerator().CreateQrCode(text, QRCodeGenerator.ECCLevel.M));

    /// <summary>A standalone SVG document.</summary>
    public string ToSvg() => new SvgQRCode(_data).GetGraphic(8);

    /// <summary>
    /// Two module rows per text line, drawn with half blocks. With colours the code is dark on a
    /// white background whatever the terminal's own colours; plain, the light modules are drawn,
    /// which reads right on the usual dark terminal.
    /// </summary>
    public string ToTerminal(bool plain)
    {
        var modules = _data.ModuleMatrix;
        var text = new StringBuilder();
        for (var row = 0; row < modules.Count; row += 2)
        {
            if (!plain)
                text.Append("\u001b[30;47m");
            for (var column = 0; column < modules.Count; column++)
            {
                var top = modules[row][column];
                var bottom = row + 1 < modules.Count && modules[row + 1][column];
                // The drawn half is the dark module with colours, the light one plain.
                if (plain)
                    (top, bottom) = (!top, row + 1 < modules.Count ? !bottom : false);
                text.Append((top, bottom) switch
                {
                    (true, true) => '█',
                    (true, false) => '▀',
                    (false, true) => '▄',
                    _ => ' ',
                });
            }
            if (!plain)
                text.Append("\u001b[0m");
            text.AppendLine();
        }
        return text.ToString().TrimEnd('\n', '\r');
    }
}
