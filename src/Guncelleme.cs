/*
 * Self-update: reads a key=value version file from the site root, decides whether it describes a
 * newer build, downloads the executable next to the running program, checks its signature, size,
 * MZ header and SHA-256, then swaps it in for the program file. The intended flow is Sor, then
 * Yeni, then Indir (which calls ImzaHatasi and Dogrula), then Uygula. Each step reports failure as
 * null or as a non-empty Turkish message rather than by throwing. Surum carries the parsed fields
 * between the steps. Denetle exercises parsing, comparison, verification and the file swap in a
 * temporary folder, without network access.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace OblaLin;

/// <summary>
/// Kendi kendine güncelleme — kasa, siteden yeni derleme olup olmadığına bakar,<br/>
///  yeni dosyayı indirir, imzasını, boyutunu ve sha256 özetini doğrular, programın dosyasının yerine koyar.
/// </summary>
public static class Guncelleme
{
    /// <summary>Sitenin adresi; OBLALIN_GUNCELLEME_KOK yalnız adresi değiştirir (örn. bu makinedeki stubs/GuncellemeSitesi).</summary>
    public static string Kok = Environment.GetEnvironmentVariable( "OBLALIN_GUNCELLEME_KOK" ) is { Length: > 0 } adres ? adres : "https://pos-guncelleme.example/ver/pos/";

    /// <summary>İndirme sırasında siteden art arda bu kadar saniye hiç veri gelmezse indirme durdurulur,
    ///  o noktaya kadar inenler silinir ve kullanıcı "durdu, yeniden deneyin" görür.</summary>
    public const int DurmaSn = 60;

    /// <summary>
    /// surum.txt'ten derleme tarihi, boyutu, sha256 özeti ve imzası alınır.<br/>
    ///  Format: "commit=..." / "tarih=YYYY-MM-DD HH:MM UTC" / "boyut=..." / "sha256=..." / "imzaveri=..." / "imza=...".
    /// </summary>
    public sealed class Surum
    {
        /// <summary>
        /// Text fields start empty rather than null, so a key missing from the version file reads
        /// as an empty string in the Length checks and comparisons later on.
        /// </summary>
        public string Commit = "", Tarih = "", Sha256 = "", ImzaVeri = "", Imza = "";
        public long Boyut;          // bayt
        /// <summary>Site zaman damgasını UTC yazıyor; yerel saate göre gösterilir.</summary>
        public string TarihYerel
        {
            get
            {
                // Tarih arrives without its " UTC" suffix because Coz strips it. AssumeUniversal
                // treats the parsed value as UTC before it is converted to local time, and
                // unparsable text is returned unchanged.
                if( DateTime.TryParseExact( Tarih, "yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var u ) )
                    return u.ToLocalTime().ToString( "dd.MM.yyyy HH:mm" );
                return Tarih;
            }
        }
    }

    /// <summary>
    /// Parses the version file line by line. Lines without '=' or starting with '=' are skipped,
    /// unknown keys are ignored, and a later duplicate key overwrites an earlier one.
    /// </summary>
    public static Surum? Coz( string? metin )
    {
        var s = new Surum();
        // Null text becomes empty, and CR is removed so CRLF and LF files split the same way.
        foreach( var satir in ( metin ?? "" ).Replace( "\r", "" ).Split( '\n' ) )
        {
            int i = satir.IndexOf( '=' );
            if( i <= 0 ) continue;
            // The key is trimmed, stripped of a leading BOM (only the first line can carry one)
            // and lower-cased, so "SHA256=" and "sha256=" both match.
            string ad = satir[..i].Trim().TrimStart( '\uFEFF' ).ToLowerInvariant(), dg = satir[( i + 1 )..].Trim();
            // Commit and hash are lower-cased to match the lower-case hex from Dogrula. Base64
            // signature values keep their case, and a non-numeric size leaves Boyut at 0 through
            // TryParse.
            if( ad == "commit" ) s.Commit = dg.ToLowerInvariant();
            else if( ad == "tarih" ) s.Tarih = dg.Replace( " UTC", "" ).Trim();
            else if( ad == "boyut" ) long.TryParse( dg, out s.Boyut );
            else if( ad == "sha256" ) s.Sha256 = dg.ToLowerInvariant();
            else if( ad == "imzaveri" ) s.ImzaVeri = dg;
            else if( ad == "imza" ) s.Imza = dg;
        }
        // The result is accepted only if all of these hold: sha256 is exactly 64 lower-case hex
        // characters (TrimStart removes every one, leaving nothing), the size exceeds 1,000,000
        // bytes, and the date is 16 characters long, as in yyyy-MM-dd HH:mm. An HTML error page
        // therefore yields null, and commit is not required.
        return s.Sha256.Length == 64 && s.Sha256.TrimStart( "0123456789abcdef".ToCharArray() ).Length == 0 && s.Boyut > 1000000 && s.Tarih.Length == 16 ? s : null;
    }

    /// <summary>"Site, bu programdan daha yeni bir derlemeye sahip mi?" — tarihler yyyy-MM-dd HH:mm (metin olarak karşılaştırılır).<br/>
    ///  Bu çalışan programın derleme tarihi yoksa (yerel derleme) önerilmez.</summary>
    public static bool Yeni(Surum s, string? buTarih = null, string? buCommit = null)
    {
        // Without arguments, the build stamp compiled into this program is used; tests pass their
        // own values.
        buTarih ??= "2026-11-30 15:03";
        buCommit ??= "e57e15afa133028a2294be85fa537d79a691161a";
        // An empty own date marks a local build, which is never offered an update.
        if( s == null || string.IsNullOrEmpty( buTarih ) ) return false;
        // Ordinal comparison orders the dates correctly only because both use the fixed
        // zero-padded yyyy-MM-dd HH:mm layout. A later site date is still rejected when the commit
        // matches, ignoring case.
        return string.CompareOrdinal( s.Tarih, buTarih ) > 0 && !string.Equals( s.Commit, buCommit, StringComparison.OrdinalIgnoreCase );
    }

    /// <summary>Derlemenin sha256 özeti, sunucu tarafından üretilmiş ve CevrimiciLisans.AcikAnahtarPem ile
    ///  doğrulanabilen bir imzanın içine yazılı mı? imzaVeri = JSON (tur=SURUM, commit, boyut, sha256),
    ///  imza = bu verinin imzası.<br/>
    ///  ""    → imza doğrulandı ya da açık anahtar tanımlı değil.<br/>
    ///  metin → reddedilir (imzasız, sahte ya da başka sürüme ait imza).</summary>
    public static string ImzaHatasi(Surum? s, string? pem = null)
    {
        pem ??= CevrimiciLisans.AcikAnahtarPem;
        // With no public key configured, the signature check is skipped and success is returned.
        if( string.IsNullOrWhiteSpace( pem ) ) return "";
        if( s == null ) return "Sürüm bilgisi okunamadı.";
        if( s.ImzaVeri.Length == 0 || s.Imza.Length == 0 )
            return "Sitedeki sürüm imzalı değil; güvenlik nedeniyle kurulmadı.\nOblaLin servisini arayın.";
        try
        {
            var imzaVeri = Convert.FromBase64String( s.ImzaVeri );
            var imza = Convert.FromBase64String( s.Imza );
            // The payload is verified before it is parsed, so its JSON is only read once the
            // signature matches.
            if( !CevrimiciLisans.ImzaDogru( imzaVeri, imza, pem ) )
                return "Sitedeki sürümün imzası doğrulanamadı; güvenlik nedeniyle kurulmadı.\nOblaLin servisini arayın.";
            using var v = System.Text.Json.JsonDocument.Parse( imzaVeri );
            // Al returns "" for a missing or non-string property, so a missing field compares as
            // empty.
            string Al( string ad ) { return v.RootElement.TryGetProperty( ad, out var e ) && e.ValueKind == System.Text.Json.JsonValueKind.String ? e.GetString() ?? "" : ""; }
            // The size must be a JSON number that fits in a long; otherwise it becomes -1, which
            // cannot match a Surum accepted by Coz.
            long boyut = v.RootElement.TryGetProperty( "boyut", out var be ) && be.TryGetInt64( out var bl ) ? bl : -1;
            // The payload must name this exact release: type SURUM with the same hash, size and
            // commit. A valid signature taken from another release is therefore rejected.
            if( Al( "tur" ) != "SURUM" || !string.Equals( Al( "sha256" ), s.Sha256, StringComparison.OrdinalIgnoreCase ) || boyut != s.Boyut
                || !string.Equals( Al( "commit" ), s.Commit, StringComparison.OrdinalIgnoreCase ) )
                return "Sitedeki imza bu sürüme ait değil; güvenlik nedeniyle kurulmadı.\nOblaLin servisini arayın.";
            return "";
        }
        catch( Exception ex ) { Log.Write( "GÜNCELLEME: imza okunamadı: " + ex.Message ); return "Sitedeki sürümün imzası okunamadı; güvenlik nedeniyle kurulmadı.\nOblaLin servisini arayın."; }
    }

    /// <summary>surum.txt okunur; ağ yasakken (EBelge.AgYasak) ya da tanıtım modunda hiç ağa çıkılmaz. Yoksa/bozuksa null.</summary>
    public static Surum? Sor(int sn = 12)
    {
        // No request is made when network use is forbidden or demo mode is on; with the explicit
        // == true, only true blocks the request.
        if( EBelge.AgYasak || Tanitim.Acik == true ) return null;
        try
        {
            using var cts = new CancellationTokenSource( TimeSpan.FromSeconds( sn ) );
            // The tick count makes every URL unique, so caches cannot return a stale version file.
            using var rq = new HttpRequestMessage( HttpMethod.Get, Kok + "surum.txt?t=" + DateTime.UtcNow.Ticks );
            // The token cancels after sn seconds, because the shared client itself has no timeout.
            using var rs = http.Send( rq, cts.Token );
            if( !rs.IsSuccessStatusCode ) { Log.Write( "GÜNCELLEME: surum.txt okunamadı (HTTP " + (int)rs.StatusCode + ")" ); return null; }
            using var okuyucu = new StreamReader( rs.Content.ReadAsStream() );
            return Coz( okuyucu.ReadToEnd() );
        }
        catch( Exception ex ) { Log.Write( "GÜNCELLEME: sürüm sorulamadı: " + ex.GetBaseException().Message ); return null; }
    }

    /// <summary>Yeni derlemeyi programın klasörüne indirir ve doğrular.<br/>
    ///  Başarılıysa (dosya yolu, ""), değilse (null, hata metni) döner.</summary>
    public static (string? dosya, string hata) Indir( Surum s, Action<int>? ilerleme, CancellationToken iptal = default )
    {
        // The download is written into the program's own folder, beside the executable it will
        // replace.
        string klasor = Path.GetDirectoryName( Environment.ProcessPath ?? "" ) ?? AppContext.BaseDirectory;
        string hedef = Path.Combine( klasor, "OblaLin.indirilen" );
        // The signature is checked before any disk or network work, so an unsigned release never
        // starts downloading.
        string imzaHata = ImzaHatasi( s );
        if( imzaHata.Length > 0 )
        {
            Log.Write( "GÜNCELLEME: " + imzaHata.Replace( "\n", " " ) );
            return ( null, imzaHata );
        }
        try
        {
            try
            {
                // The download needs twice the build size plus 50 MB free; a 40,000,000-byte build
                // needs 130,000,000 bytes, shown as 130 MB. If free space cannot be read, the
                // check is skipped.
                if( new DriveInfo( Path.GetPathRoot( klasor )! ).AvailableFreeSpace < s.Boyut * 2 + 50000000 )
                    return ( null, "Diskte yeterli boş yer yok (yaklaşık " + ( s.Boyut * 2 / 1000000 + 50 ) + " MB gerekir)." );
            }
            catch( Exception ex ) { Log.Sessiz( ex ); }

            // The linked token fires on either the caller's cancel or the stall timer.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource( iptal );
            cts.CancelAfter( TimeSpan.FromSeconds( DurmaSn ) );
            // The query carries the first 12 hex characters of the hash, so each build gets its
            // own URL. Reading only the headers first lets the body stream into the file.
            using( var rq = new HttpRequestMessage( HttpMethod.Get, Kok + "oblalin.exe?t=" + s.Sha256[..12] ) )
            using( var rs = http.Send( rq, HttpCompletionOption.ResponseHeadersRead, cts.Token ) )
            {
                if( !rs.IsSuccessStatusCode ) return ( null, "Güncelleme dosyası indirilemedi (HTTP " + (int)rs.StatusCode + ")." );
                using var akis = rs.Content.ReadAsStream( cts.Token );
                // FileMode.Create overwrites any leftover file from an earlier attempt.
                using var fs = new FileStream( hedef, FileMode.Create, FileAccess.Write, FileShare.None );
                var tampon = new byte[65536];
                long toplam = 0;
                int n, sonYuzde = -1;
                while( ( n = akis.ReadAsync( tampon.AsMemory( 0, tampon.Length ), cts.Token ).AsTask().GetAwaiter().GetResult() ) > 0 )
                {
                    // This throws as soon as the caller cancels, even while data keeps arriving.
                    iptal.ThrowIfCancellationRequested();
                    // The timer is re-armed after every read, so it measures silence between
                    // chunks rather than total download time.
                    cts.CancelAfter( TimeSpan.FromSeconds( DurmaSn ) );
                    fs.Write( tampon, 0, n );
                    toplam += n;
                    // The download stops as soon as more bytes arrive than the version file
                    // announced.
                    if( toplam > s.Boyut ) return ( null, "İndirilen dosya beklenenden büyük; güncelleme yapılmadı." );
                    // Boyut from Coz is above 1,000,000, so the division is safe; 30,000,000 of
                    // 40,000,000 bytes gives 75.
                    int yuzde = (int)( toplam * 100 / s.Boyut );
                    // Progress is reported only when the integer percentage changes, so at most
                    // 101 calls are made; callback exceptions are logged and ignored.
                    if( yuzde != sonYuzde )
                    {
                        sonYuzde = yuzde;
                        try { ilerleme?.Invoke( yuzde ); } catch( Exception ex ) { Log.Sessiz( ex ); }
                    }
                }
                // This catches a connection that ended early. The figures are truncated MB, so
                // 12,900,000 bytes shows as 12.
                if( toplam != s.Boyut )
                    return ( null, "İndirme yarım kaldı (" + toplam / 1000000 + " / " + s.Boyut / 1000000 + " MB). İnternet bağlantısını kontrol edip yeniden deneyin." );
            }

            // Verification runs after the using block has closed the file stream, so the hash
            // covers the complete file.
            string hata = Dogrula( hedef, s );
            if( hata.Length > 0 )
            {
                try { File.Delete( hedef ); } catch( Exception ex ) { Log.Sessiz( ex ); }
                return ( null, hata );
            }
            return ( hedef, "" );
        }
        catch( OperationCanceledException )
        {
            try { File.Delete( hedef ); } catch( Exception ex ) { Log.Sessiz( ex ); }
            // If the caller's token is not set, the cancellation came from the DurmaSn stall
            // timer.
            if( iptal.IsCancellationRequested ) return ( null, "Güncelleme iptal edildi." );
            Log.Write( "GÜNCELLEME: indirme durdu (" + DurmaSn + " sn veri gelmedi)" );
            return ( null, "İndirme durdu: " + DurmaSn + " saniyedir siteden veri gelmiyor. İnternet bağlantısını kontrol edip yeniden deneyin." );
        }
        catch( Exception ex )
        {
            try { File.Delete( hedef ); } catch( Exception ex2 ) { Log.Sessiz( ex2 ); }
            Log.Write( "GÜNCELLEME: indirme hatası: " + ex );
            return ( null, "Güncelleme indirilemedi: " + ex.GetBaseException().Message );
        }
    }

    /// <summary>İndirilen dosyanın boyutu, program başlığı (MZ) ve sha256 özeti denetlenir. "" → doğru.</summary>
    public static string Dogrula( string dosya, Surum s )
    {
        var fi = new FileInfo( dosya );
        // The cheapest checks run first: size, then the two-byte MZ header, then a SHA-256 over
        // the whole file.
        if( !fi.Exists || fi.Length != s.Boyut ) return "İndirilen dosyanın boyutu tutmuyor; güncelleme yapılmadı.";
        using var fs = File.OpenRead( dosya );
        if( fs.ReadByte() != 'M' || fs.ReadByte() != 'Z' ) return "İndirilen dosya bir program değil; güncelleme yapılmadı.";
        // Rewinds past the two header bytes already read, so the hash starts at byte zero.
        fs.Position = 0;
        return Convert.ToHexString( SHA256.HashData( fs ) ).ToLowerInvariant() == s.Sha256 ? "" : "İndirilen dosya doğrulanamadı (özet tutmuyor); güncelleme yapılmadı.";
    }

    /// <summary>İndirilen dosya programın yerine konur, önceki sürüm ".eski" olarak saklanır; istenirse yeni sürüm başlatılır.
    ///  Yer değiştirme olmazsa önceki dosya geri konur. "" → başarılı.</summary>
    public static string Uygula( string indirilen, bool baslat = true, string? exe = null )
    {
        // exe can be passed in, so Denetle can run the swap on a scratch file.
        exe ??= Environment.ProcessPath ?? "";
        if( exe.Length == 0 || !File.Exists( exe ) ) return "Programın kendi dosyası bulunamadı; güncelleme yapılmadı.";
        string eski = Path.Combine( Path.GetDirectoryName( exe )!, Path.GetFileNameWithoutExtension( exe ) + ".eski" );
        try
        {
            // Steps in order: delete any earlier backup, rename the current exe to .eski, then
            // move the download in. If that last move fails, the backup is renamed back and the
            // error is rethrown to the outer catch.
            if( File.Exists( eski ) ) File.Delete( eski );
            File.Move( exe, eski );
            try { File.Move( indirilen, exe ); }
            catch { File.Move( eski, exe ); throw; }
            // The new program starts through the shell, with its own folder as the working
            // directory.
            if( baslat ) Process.Start( new ProcessStartInfo( exe ) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName( exe ) } );
            Log.Write( "GÜNCELLEME: yeni sürüm yerine kondu; önceki sürüm " + Path.GetFileName( eski ) + " olarak saklandı" );
            return "";
        }
        catch( Exception ex )
        {
            Log.Write( "GÜNCELLEME: uygulanamadı: " + ex );
            return "Güncelleme uygulanamadı: " + ex.GetBaseException().Message + " (program klasörüne yazma izni gerekebilir). Mevcut sürüm çalışmaya devam ediyor.";
        }
    }

    /// <summary>Güncelleme mantığının öz denetimi (geçici klasörde, ağa çıkmadan). Dönüş: özet + hatalar.</summary>
    public static string Denetle()
    {
        var sb = new StringBuilder();
        int n = 0, hata = 0;
        // Kontrol counts every check but records only the failures, each with optional detail.
        void Kontrol( string ad, bool ok, string ek = "" )
        {
            n++;
            if( !ok ) { hata++; sb.AppendLine( "  HATA: " + ad + ( ek.Length > 0 ? " → " + ek : "" ) ); }
        }

        // A randomly suffixed temp folder keeps runs apart, and it is deleted in finally.
        string klasor = Path.Combine( Path.GetTempPath(), "pmgunc_" + Guid.NewGuid().ToString( "N" )[..8] );
        Directory.CreateDirectory( klasor );
        try
        {
            // 1,200,000 seeded bytes clear Coz's size minimum, and the MZ prefix lets the header
            // check pass; seed 7 keeps the data repeatable.
            var veri = new byte[1200000];
            new Random( 7 ).NextBytes( veri );
            veri[0] = (byte)'M';
            veri[1] = (byte)'Z';
            string ozet = Convert.ToHexString( SHA256.HashData( veri ) ).ToLowerInvariant();
            // The input includes a BOM, CRLF line ends, an upper-case commit and the " UTC"
            // suffix, so each normalisation in Coz is exercised.
            var s = Coz( "\uFEFFcommit=ABCDEF0123456789\r\ntarih=2026-11-26 09:30 UTC\r\nboyut=1200000\r\nsha256=" + ozet + "\r\n" );
            Kontrol( "surum.txt çözülür (commit, tarih, boyut, özet)", s != null && s.Commit == "abcdef0123456789" && s.Tarih == "2026-11-26 09:30" && s.Boyut == 1200000 && s.Sha256 == ozet );
            // Rejected cases: empty text, a non-hex hash, a size under the minimum, and an HTML
            // page.
            Kontrol( "eksik ya da bozuk surum.txt kabul edilmez", Coz( "" ) == null && Coz( "commit=a\ntarih=2026-11-26 09:30\nboyut=1200000\nsha256=xyz" ) == null && Coz( "tarih=2026-11-26 09:30\nboyut=10\nsha256=" + ozet ) == null && Coz( "<html>404</html>" ) == null );
            Kontrol( "sitedeki derleme daha yeniyse güncelleme önerilir", Yeni( s!, "2026-11-25 18:11", "1f907674" ) );
            // Three cases are checked: same date and commit, an older site date, and a newer site
            // date with the same commit in upper case.
            Kontrol( "aynı derleme ya da daha eski derleme önerilmez", !Yeni( s!, "2026-11-26 09:30", "abcdef0123456789" ) && !Yeni( s!, "2026-11-27 08:00", "999" ) && !Yeni( s!, "2026-11-25 18:11", "ABCDEF0123456789" ) );
            Kontrol( "derleme bilgisi olmayan (yerel) exe'ye güncelleme önerilmez", !Yeni( s!, "", "" ) );
            Kontrol( "yerel saat gösterimi üretilir", s!.TarihYerel.Length == 16 );

            string indirilen = Path.Combine( klasor, "OblaLin.indirilen" );
            File.WriteAllBytes( indirilen, veri );
            Kontrol( "doğru dosya doğrulanır", Dogrula( indirilen, s ) == "" );

            var bozuk = (byte[])veri.Clone();
            // One flipped bit keeps the size and header intact, so only the hash comparison can
            // catch it.
            bozuk[500000] ^= 1;
            string bozukYol = Path.Combine( klasor, "bozuk" );
            File.WriteAllBytes( bozukYol, bozuk );
            Kontrol( "tek baytı değişmiş dosya reddedilir", Dogrula( bozukYol, s ).Contains( "özet" ) );
            // A 1,100,000-byte file fails at the size check, before the hash is computed.
            File.WriteAllBytes( bozukYol, veri[..1100000] );
            Kontrol( "yarım dosya reddedilir", Dogrula( bozukYol, s ).Contains( "boyut" ) );
            var programDegil = (byte[])veri.Clone();
            // Changing the first byte breaks the MZ header while the size stays correct.
            programDegil[0] = 60;
            File.WriteAllBytes( bozukYol, programDegil );
            Kontrol( "program olmayan dosya reddedilir", Dogrula( bozukYol, s ).Contains( "program değil" ) );

            string exe = Path.Combine( klasor, "OblaLin.exe" );
            File.WriteAllText( exe, "ESKI SURUM" );
            // A pre-existing .eski file checks that Uygula replaces an old backup.
            File.WriteAllText( Path.Combine( klasor, "OblaLin.eski" ), "COK ESKI" );
            string sonuc = Uygula( indirilen, false, exe );
            Kontrol( "uygulama: yeni dosya exe'nin yerine geçer, önceki sürüm .eski olarak saklanır, indirilen dosya kalmaz", sonuc == "" && File.ReadAllBytes( exe ).Length == 1200000 && File.ReadAllText( Path.Combine( klasor, "OblaLin.eski" ) ) == "ESKI SURUM" && !File.Exists( indirilen ), sonuc );
            // A missing download makes the second move fail, which exercises the rollback that
            // restores the exe.
            string sonuc2 = Uygula( Path.Combine( klasor, "yok.indirilen" ), false, exe );
            Kontrol( "indirilen dosya yoksa mevcut exe yerinde kalır (program exe'siz kalmaz)", sonuc2.Length > 0 && File.Exists( exe ) && File.ReadAllBytes( exe ).Length == 1200000, sonuc2 );

            // The flag is set and then restored, so Sor returns null without making a request.
            bool agYasak = EBelge.AgYasak;
            EBelge.AgYasak = true;
            Kontrol( "test ve tanıtım modunda siteye sorulmaz", Sor() == null );
            EBelge.AgYasak = agYasak;
        }
        catch( Exception ex )
        {
            hata++;
            sb.AppendLine( "  HATA: denetim çöktü → " + ex );
        }
        finally
        {
            try { Directory.Delete( klasor, true ); } catch( Exception ex ) { Log.Sessiz( ex ); }
        }
        // The summary line is inserted at the top once all checks have been counted.
        sb.Insert( 0, $"GÜNCELLEME: {n} kontrol, {hata} hata\n" );
        return sb.ToString();
    }

    /// <summary>
    /// One client serves every request. Its timeout is infinite because each call passes its own
    /// token: fixed seconds in Sor and a rolling stall timer in Indir.
    /// </summary>
    private static readonly HttpClient http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
}
