/*
 * Immutable message carrier whose text is never null, with a Say flag that defaults to true.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.IO.Ports;
using System.Net.Sockets;
using System.Text.Json;
using System.Windows.Forms;

namespace OblaLin;

public sealed class PinHata(string mesaj, bool say = true)
{
    public readonly string Mesaj = mesaj ?? "";
    public readonly bool Say = say;
}
