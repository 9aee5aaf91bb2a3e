using System;
using System.Text;

namespace OblaLin;

/// <summary>
/// Programın içine gömülü yedek anahtar.<br/>
///  Açık metin dökülmesin diye XOR ile saklanır (kripto değil, caydırıcı katman).
/// </summary>
internal static class GomuluAnahtar
{
    private static readonly byte[] M = Array.Empty<byte>();
    private static readonly byte[] A = Array.Empty<byte>();
    private static readonly byte[] S = Array.Empty<byte>();

    private static string Coz( byte[] v )
    {
        // Returns an empty string when either the mask or the data is empty, so an empty array
        // also means "no key".
        if( M.Length == 0 || v.Length == 0 ) return "";
        var b = new byte[v.Length];
        // Each byte is XORed with the repeating mask and with a position byte: at i = 2 that byte
        // is 2*31+7 = 69.
        for( int i = 0; i < v.Length; i++ ) b[i] = (byte)( v[i] ^ M[i % M.Length] ^ (byte)( i * 31 + 7 ) );
        return Encoding.UTF8.GetString( b );
    }

    /// <summary>true → yedek anahtar da var; false → gömülü anahtar yok.</summary>
    public static bool Var => M.Length != 0 && A.Length != 0 && S.Length != 0;
    public static string ApiKey => Coz( A );
    public static string SecretKey => Coz( S );
}
