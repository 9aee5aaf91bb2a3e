/*
 * Hides and restores the Windows taskbar windows, both the primary bar and every secondary-monitor
 * bar, through user32 calls. A static flag links the two operations. Gizle hides the visible bars
 * and logs only on the first hide. Goster does nothing unless that flag is set. Both methods
 * swallow all exceptions.
 */
using System.Runtime.InteropServices;

namespace OblaLin;

/// <summary>
/// Görev çubuğunu (ikincil ekranlardakiler dahil) gizler ve geri getirir.
/// Goster yalnızca Gizle ile gizlenmiş çubukları geri açar.
/// </summary>
public static class GorevCubugu
{
    private const int SW_HIDE = 0, SW_SHOW = 5;
    [DllImport( "user32.dll", CharSet = CharSet.Unicode, EntryPoint = "FindWindow" )] private static extern nint FindWindow( string cls, string win );
    [DllImport( "user32.dll", CharSet = CharSet.Unicode, EntryPoint = "FindWindowEx" )] private static extern nint FindWindowEx( nint parent, nint after, string cls, string win );
    [DllImport( "user32.dll" )] private static extern bool ShowWindow( nint h, int cmd );
    [DllImport( "user32.dll" )] private static extern bool IsWindowVisible( nint h );

    /// <summary>
    /// Yields the primary tray window, then walks the secondary bars by passing each found handle
    /// as the start of the next FindWindowEx search until it returns zero.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<nint> Cubuklar()
    {
        var ana = FindWindow( "Shell_TrayWnd", null );
        if( ana != nint.Zero ) yield return ana;
        for( var h = FindWindowEx( nint.Zero, nint.Zero, "Shell_SecondaryTrayWnd", null ); h != nint.Zero; h = FindWindowEx( nint.Zero, h, "Shell_SecondaryTrayWnd", null ) )
            yield return h;
    }

    private static bool _gizli;
    public static void Gizle() { try { foreach( var h in Cubuklar() ) if( IsWindowVisible( h ) ) ShowWindow( h, SW_HIDE ); if( !_gizli ) { _gizli = true; Log.Write( "GÖREV ÇUBUĞU: gizlendi" ); } } catch { } }
    public static void Goster() { if( !_gizli ) return; try { foreach( var h in Cubuklar() ) ShowWindow( h, SW_SHOW ); _gizli = false; Log.Write( "GÖREV ÇUBUĞU: geri açıldı" ); } catch { } }
}
