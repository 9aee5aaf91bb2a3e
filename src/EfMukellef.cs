/*
 * Keeps a local SQL Server table of e-invoice taxpayers (VKN, title, alias) and answers lookups
 * and searches against it. The table is refreshed in two ways. Guncelle fetches a response file
 * through EBelge.DosyaIndir; DosyadanYukle and ZipCikar turn it into a zip; Oku streams User
 * elements out of its XML; and Yukle bulk-copies them into a staging table that replaces the live
 * one. SunucudanGuncelle asks the license server which gzip files to fetch (SunucuSor), downloads
 * and hash-checks each (SunucuIndir), then DosyalariIsle loads full lists with Yukle or applies
 * diffs with FarkUygula. Both refresh paths share the calisiyor guard and the Yavas throttle flag,
 * and record "time|count|version" under EFMUK_LISTE in TBL_PM_AYAR, which Durum and Surum read
 * back.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using Microsoft.Data.SqlClient;

namespace OblaLin;

/// <summary>
/// Alıcının e-Fatura mükellefi olup olmadığı, yerel TBL_PM_EFMUK tablosundan bulunur.
/// Liste ya entegratörden (GetGibUserFile, type=PK_Yeni_Format) ya da lisans sunucusundan
/// (tam liste ve fark dosyaları) indirilip tabloya yazılır.
/// </summary>
public static class EfMukellef
{
    /// <summary>
    /// Live table name, interpolated into queries in Ara and IndeksTamamla; many other queries
    /// spell the same name literally, so a rename must change them too.
    /// </summary>
    private const string Tablo = "TBL_PM_EFMUK";
    /// <summary>
    /// Staging table that Yukle fills and indexes, then renames over the live table inside one
    /// transaction.
    /// </summary>
    private const string Yeni = "TBL_PM_EFMUK_Y";
    /// <summary>
    /// Settings key whose value is "yyyy-MM-dd HH:mm:ss|count|version", written by Yukle and
    /// FarkUygula.
    /// </summary>
    private const string AyarAnahtar = "EFMUK_LISTE";

    /// <summary>
    /// 0 when idle, 1 while Guncelle or SunucudanGuncelle runs; Interlocked.Exchange both sets it
    /// and returns the old value, so a second caller sees 1 and returns at once. Each method clears
    /// it in its finally block.
    /// </summary>
    private static int calisiyor;
    /// <summary>
    /// Set by the background threads for their whole run; it makes Yukle sleep 150 ms after each
    /// 20,000-row batch and SunucuIndir sleep 5 ms after each read, so a refresh loads the machine
    /// less.
    /// </summary>
    public static bool Yavas;
    /// <summary>
    /// Age in days after which YenilemeGerekli reports the list as stale.
    /// </summary>
    public const int YenilemeGun = 7;

    /// <summary>
    /// One shared client for all license-server calls; its own timeout is infinite because
    /// SunucuSor and SunucuIndir each bound their calls with a CancellationTokenSource.
    /// </summary>
    private static readonly HttpClient http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
    /// <summary>
    /// Time GunlukGuncelle last started a thread; it is set whether or not that run succeeds, so
    /// attempts are limited to one per hour per process.
    /// </summary>
    private static DateTime sonDeneme = DateTime.MinValue;

    public static bool Calisiyor => calisiyor != 0;

    /// <summary>
    /// OBJECT_ID yields NULL, read back as DBNull, when the table does not exist yet, so readers
    /// can return empty results before the first download instead of failing.
    /// </summary>
    private static bool TabloVar(SqlConnection c)
    {
        var sonuc = Db.Scalar(c, null, "SELECT OBJECT_ID('dbo.TBL_PM_EFMUK')");
        return sonuc != null && !(sonuc is DBNull);
    }

    /// <summary>
    /// Returns the third field of the EFMUK_LISTE value, which SunucudanGuncelle sends to the
    /// server as the current version. Example: "t|5|v" gives "v". A missing row, fewer than three
    /// fields or a query error all give "". Loads through Guncelle store an empty version, so the
    /// value ends in "|".
    /// </summary>
    public static string Surum()
    {
        try
        {
            var parca = (Db.Scalar("SELECT DEGER FROM TBL_PM_AYAR WHERE ANAHTAR=@k",
                ("@k", AyarAnahtar)) as string ?? "").Split('|');
            return parca.Length >= 3 ? parca[2] : "";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Parses the first two fields of the EFMUK_LISTE value. The time is written with the invariant
    /// culture in Yukle and FarkUygula, so parsing with the invariant culture reads it back. Any
    /// missing field, parse failure or query error yields (DateTime.MinValue, 0), which DurumMetni
    /// and YenilemeGerekli treat as "no list".
    /// </summary>
    public static (DateTime Tarih, int Adet) Durum()
    {
        try
        {
            var parca = (Db.Scalar("SELECT DEGER FROM TBL_PM_AYAR WHERE ANAHTAR=@k",
                ("@k", AyarAnahtar)) as string ?? "").Split('|');
            if (parca.Length >= 2 &&
                DateTime.TryParse(parca[0], CultureInfo.InvariantCulture, DateTimeStyles.None, out var tarih) &&
                int.TryParse(parca[1], out var adet))
                return (tarih, adet);
        }
        catch (Exception ex) { Log.Sessiz(ex); }
        return (DateTime.MinValue, 0);
    }

    public static string DurumMetni()
    {
        var (tarih, adet) = Durum();
        // Adet 0 is Durum's fallback value, so it stands for both "never loaded" and "setting
        // unreadable".
        if (adet != 0)
            return $"e-Fatura mükellef listesi: {adet:N0} mükellef · son güncelleme {tarih:dd.MM.yyyy HH:mm}";
        return "e-Fatura mükellef listesi henüz indirilmedi (ilk açılışta lisans sunucusundan kendiliğinden gelir).";
    }

    /// <summary>Cari kartlarda vergi numarası kayıtlı olup listede bulunan mükellefler.</summary>
    public static HashSet<string> CariMukellefleri()
    {
        var sonuc = new HashSet<string>();
        try
        {
            using var c = Db.Open();
            if (!TabloVar(c)) return sonuc;
            // Tax numbers on customer cards are trimmed and cast to VARCHAR(11) to match the VKN
            // column, and both sides are forced to the database default collation so differing
            // column collations do not break the join. Only 10- or 11-character numbers are
            // joined. On error the set gathered so far is returned and the error is logged
            // silently.
            foreach (var vkn in Db.Query(c, null,
                "SELECT DISTINCT e.VKN FROM TBL_PM_EFMUK e JOIN TBL_CARI_MAIN m ON e.VKN COLLATE DATABASE_DEFAULT = " +
                "CAST(LTRIM(RTRIM(m.VERGINO)) AS VARCHAR(11)) COLLATE DATABASE_DEFAULT " +
                "WHERE LEN(LTRIM(RTRIM(m.VERGINO))) IN (10, 11)",
                r => Db.S(r, "VKN")))
                sonuc.Add(vkn);
        }
        catch (Exception ex) { Log.Sessiz(ex); }
        return sonuc;
    }

    public static Kayit Bul(string vkn)
    {
        // The input is normalised by EBelge.Rakam before its length is checked; anything other
        // than 10 or 11 characters returns null without touching the database.
        vkn = EBelge.Rakam(vkn);
        if (vkn.Length != 10 && vkn.Length != 11) return null;
        // A missing table, no match and any database error all return null, so callers cannot tell
        // "not a taxpayer" from "lookup failed".
        try
        {
            using var c = Db.Open();
            if (!TabloVar(c)) return null;
            return Db.Query(c, null, "SELECT TOP 1 VKN,UNVAN,ALIAS FROM TBL_PM_EFMUK WHERE VKN=@v",
                    r => new Kayit(Db.S(r, "VKN"), Db.S(r, "UNVAN"), Db.S(r, "ALIAS")),
                    ("@v", vkn))
                .FirstOrDefault();
        }
        catch
        {
            return null;
        }
    }

    public static List<Kayit> Ara(string metin, int en = 300)
    {
        metin = (metin ?? "").Trim();
        Kayit Satir(SqlDataReader r) => new Kayit(Db.S(r, "VKN"), Db.S(r, "UNVAN"), Db.S(r, "ALIAS"));
        // Uppercases with Fmt.Up, the same routine applied to titles when they are loaded. It then
        // escapes the backslash first and the LIKE wildcards after it, so user text matches
        // literally under ESCAPE '\'; escaping in another order would double the backslashes added
        // for %, _ and [.
        string Kacis(string s) => Fmt.Up(s).Replace("\\", "\\\\").Replace("%", "\\%")
                                           .Replace("_", "\\_").Replace("[", "\\[");
        try
        {
            using var c = Db.Open();
            if (!TabloVar(c)) return new List<Kayit>();
            // en is interpolated into TOP, so it is clamped to 1..1000: 0 becomes 1 and 5000
            // becomes 1000.
            en = Math.Clamp(en, 1, 1000);
            // Empty search text lists the first en rows ordered by VKN.
            if (metin.Length == 0)
                return Db.Query(c, null, $"SELECT TOP {en} VKN,UNVAN,ALIAS FROM {Tablo} ORDER BY VKN", Satir);
            // All-digit text is a VKN prefix match: "123" becomes LIKE '123%'. Digits need no
            // escaping.
            if (metin.All(char.IsDigit))
                return Db.Query(c, null, $"SELECT TOP {en} VKN,UNVAN,ALIAS FROM {Tablo} WHERE VKN LIKE @v ORDER BY VKN",
                    Satir, ("@v", metin + "%"));

            // The first stage is a title prefix match on the whole escaped text.
            var bulunan = Db.Query(c, null,
                $"SELECT TOP {en} VKN,UNVAN,ALIAS FROM {Tablo} WHERE UNVAN LIKE @b ESCAPE '\\' ORDER BY UNVAN",
                Satir, ("@b", Kacis(metin) + "%"));
            // The word search runs only when the prefix match found nothing and the text has at
            // least 3 characters.
            if (bulunan.Count > 0 || metin.Length < 3) return bulunan;

            // At most five words are used. Each must appear somewhere in the title, joined with
            // AND: "ABC YAPI" gives UNVAN LIKE '%ABC%' AND UNVAN LIKE '%YAPI%'. Parameters are
            // numbered @k0..@k4 to match the appended conditions.
            var kelimeler = metin.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(5).ToArray();
            var sql = new StringBuilder($"SELECT TOP {en} VKN,UNVAN,ALIAS FROM {Tablo} WHERE 1=1");
            var prm = new List<(string, object)>();
            for (int n = 0; n < kelimeler.Length; n++)
            {
                sql.Append($" AND UNVAN LIKE @k{n} ESCAPE '\\'");
                prm.Add(("@k" + n, "%" + Kacis(kelimeler[n]) + "%"));
            }
            sql.Append(" ORDER BY UNVAN");
            return Db.Query(c, null, sql.ToString(), Satir, prm.ToArray());
        }
        catch (Exception ex)
        {
            // Search errors are logged and reported as an empty result list.
            Log.Write("e-Fatura mükellef araması: " + ex.Message);
            return new List<Kayit>();
        }
    }

    /// <summary>Entegratörden listeyi indirip DB'ye yazar. Geriye sonuç, mesaj ve kayıt
    /// sayısı döner. Arka plan thread'inden çağır.</summary>
    public static (bool Ok, string Mesaj, int Adet) Guncelle(Ayarlar a, Action<string> durum = null)
    {
        // Returns without touching calisiyor's owner when another refresh already holds the flag;
        // the finally block below is not reached in that case.
        if (Interlocked.Exchange(ref calisiyor, 1) != 0)
            return (false, "Mükellef listesi şu anda zaten indiriliyor.", 0);
        // A unique temp name per call; this method deletes only this file, while any .zip that
        // ZipCikar writes beside it is deleted by DosyadanYukle.
        var yanit = Path.Combine(Path.GetTempPath(),
                                 "pm-efmuk-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            durum?.Invoke("e-Fatura mükellef listesi Hızlı Bilişim'den indiriliyor…");
            // Progress for the download is reported in megabytes through the same durum callback.
            var (ok, m) = EBelge.DosyaIndir(a, "GetGibUserFile",
                "AppType=0&Type=PK_Yeni_Format", yanit,
                mb => durum?.Invoke($"e-Fatura mükellef listesi indiriliyor… {mb} MB"));
            if (!ok) return (false, m, 0);
            // Any failure message from loading is passed back unchanged and also written to
            // EBelge.Gunluk.
            var (okm, m2, adet) = DosyadanYukle(yanit, durum);
            EBelge.Gunluk(a, "e-Fatura mükellef listesi: " + m2);
            return (okm, m2, adet);
        }
        catch (Exception ex)
        {
            return (false, "Mükellef listesi alınamadı: " + ex.GetBaseException().Message, 0);
        }
        finally
        {
            // The file is deleted before the flag is cleared, and a failed delete is only logged,
            // so the guard is always released.
            try { File.Delete(yanit); } catch (Exception ex) { Log.Sessiz(ex); }
            Interlocked.Exchange(ref calisiyor, 0);
        }
    }

    /// <summary>İndirilmiş bir yanıt dosyasından (doğrudan zip ya da base64 zip içeren
    /// yanıt) tabloyu yeniler.</summary>
    public static (bool Ok, string Mesaj, int Adet)
        DosyadanYukle(string yanitDosya, Action<string> durum = null)
    {
        string calisma = null;
        try
        {
            // ZipCikar returns either the input path itself, when it is already a zip, or a new
            // .zip path; only the new file is marked for deletion so the caller's file is left to
            // the caller.
            var (dosya, hata) = ZipCikar(yanitDosya);
            if (dosya == null) return (false, hata, 0);
            calisma = dosya == yanitDosya ? null : dosya;
            durum?.Invoke("Liste veritabanına yazılıyor…");
            // Oku is lazy: the zip is read while Yukle pulls records, so zip and XML errors
            // surface from inside this call. Progress reports the running row total after each
            // batch.
            int adet = Yukle(Oku(dosya), t => durum?.Invoke($"Liste veritabanına yazılıyor… {t:N0}"));
            // Zero means Yukle dropped its staging table and the live table was left as it was.
            if (adet <= 0)
                return (false, "İndirilen dosyada e-Fatura mükellefi bulunamadı (dosya " +
                               "biçimi beklenenden farklı olabilir). Eski liste değişmedi.", 0);
            return (true, $"{adet:N0} e-Fatura mükellefi kaydedildi.", adet);
        }
        catch (InvalidDataException)
        {
            return (false, "İndirilen mükellef listesi dosyası açılamadı (zip bozuk). " +
                           "Eski liste değişmedi.", 0);
        }
        catch (Exception ex)
        {
            Log.Write("e-Fatura mükellef listesi: " + ex);
            return (false, "Mükellef listesi kaydedilemedi: " +
                           ex.GetBaseException().Message, 0);
        }
        finally
        {
            // Only a .zip produced by ZipCikar is deleted here, even after a failure.
            if (calisma != null && calisma != yanitDosya)
                try { File.Delete(calisma); } catch (Exception ex) { Log.Sessiz(ex); }
        }
    }

    /// <summary>Yanıt PK ile başlıyorsa doğrudan zip'tir. Değilse "DocumentFile" alanındaki
    /// base64 içerik parça parça çözülerek yanına .zip olarak yazılır.</summary>
    public static (string dosya, string hata) ZipCikar(string yanitDosya)
    {
        // A zip file starts with the bytes 0x50 0x4B ("PK"); in that case the response is used as
        // it is.
        using (var girdi = File.OpenRead(yanitDosya))
        {
            int i1 = girdi.ReadByte(), i2 = girdi.ReadByte();
            if (i1 == 0x50 && i2 == 0x4B) return (yanitDosya, "");
        }
        // When the response is not a zip, it is read as text and the base64 "DocumentFile" value
        // is decoded into this file.
        string cikti = yanitDosya + ".zip";
        using (var oku = new StreamReader(yanitDosya, System.Text.Encoding.UTF8, true, 65536))
        {
            var bas = new System.Text.StringBuilder();
            // Hata olsa da yanıt 200 dönebiliyor; hata metni yanıtın "Message" alanında gelir.
            string? Mesaj()
            {
                // Takes the "Message" value from the text read so far; when none is found or it is
                // blank, the first 200 characters of that text are shown instead.
                var es = System.Text.RegularExpressions.Regex.Match(bas.ToString(),
                    "\"Message\"\\s*:\\s*\"([^\"]*)\"",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                return es.Success && es.Groups[1].Value.Trim().Length > 0
                    ? es.Groups[1].Value
                    : EBelge.Kes(bas.ToString(), 200);
            }
            // The response is read one character at a time until the text ends with "DocumentFile"
            // in quotes. The costly EndsWith test runs only when a quote arrives, because the key
            // ends with one.
            const string hedef = "\"DocumentFile\"";
            int ch = -1;
            bool acilis = false;
            while ((ch = oku.Read()) >= 0)
            {
                bas.Append((char)ch);
                if (bas.Length >= hedef.Length && ch == '"' &&
                    bas.ToString().EndsWith(hedef, StringComparison.OrdinalIgnoreCase))
                { acilis = true; break; }
                // If the key has not appeared after 200,000 characters, scanning stops and the
                // method returns the failure path.
                if (bas.Length > 200_000) break;
            }
            if (!acilis)
                return (null, "Hızlı Bilişim mükellef listesini vermedi: " + Mesaj());
            // Skips the colon and spaces up to the value's opening quote. An 'n' before any quote
            // is taken as the start of null, meaning no file was sent.
            while ((ch = oku.Read()) >= 0 && ch != '"') { if (ch == 'n') return (null,
                "Hızlı Bilişim mükellef listesini vermedi: " + Mesaj()); }
            using (var cikis = File.Create(cikti))
            {
                // Base64 metni parça parça çözülür; satır sonları ve kaçış karakterleri atlanır,
                // 4'ün katına tamamlanmayan artık bir sonraki parçaya taşınır.
                var arabellek = new char[65536];
                // Count of cleaned characters kept at the start of the buffer; leftovers from one
                // read stay there for the next.
                int dolu = 0;
                // Kept across reads so a backslash at the end of one chunk still applies to the
                // first character of the next.
                bool kacis = false;
                while (true)
                {
                    // New text is read into the space after the carried characters.
                    int okunan = oku.Read(arabellek, dolu, arabellek.Length - dolu);
                    // The loop ends either at end of stream or when the closing quote of the value
                    // is seen.
                    bool son = okunan <= 0;
                    if (!son)
                    {
                        int bitis = dolu + okunan;
                        int w = dolu;
                        for (int r = dolu; r < bitis; r++)
                        {
                            char c = arabellek[r];
                            // The character after a backslash belongs to a JSON escape. Only the
                            // slash of \/ is kept; escapes such as \n are dropped whole.
                            if (kacis) { kacis = false; if (c == '/') arabellek[w++] = c; continue; }
                            // The closing quote ends the base64 value; the rest of the response is
                            // never read.
                            if (c == '"') { son = true; break; }
                            if (c == '\\') { kacis = true; continue; }
                            // Line breaks, spaces and JSON escapes are removed in place, so only
                            // base64 characters are left. The write index w never moves ahead of
                            // the read index r.
                            if (c != '\r' && c != '\n' && c != ' ' && c != '\\') arabellek[w++] = c;
                        }
                        // dolu now counts only the cleaned characters, which were compacted toward
                        // the start of the buffer.
                        dolu = w;
                    }
                    // Except at the end, only a multiple of 4 characters is decoded, since base64
                    // decodes in groups of 4: with dolu 10, esik is 8 and 2 characters are
                    // carried. At the end everything left is decoded, and a leftover of the wrong
                    // length fails the decode.
                    int esik = son ? dolu : dolu - dolu % 4;
                    if (esik > 0)
                    {
                        byte[] cozulen;
                        try { cozulen = Convert.FromBase64CharArray(arabellek, 0, esik); }
                        catch { return (null, "Mükellef listesi dosyası bozuk geldi " +
                                               "(base64 çözülemedi)."); }
                        cikis.Write(cozulen, 0, cozulen.Length);
                        // Moves the carried remainder to the front of the buffer before the next
                        // read.
                        Array.Copy(arabellek, esik, arabellek, 0, dolu - esik);
                        dolu -= esik;
                    }
                    if (son) break;
                }
            }
            // Fewer than 4 bytes cannot hold a zip archive; an empty value such as "" decodes to 0
            // bytes and is reported with the server's message.
            if (new FileInfo(cikti).Length < 4)
                return (null, "Hızlı Bilişim boş mükellef listesi döndürdü: " + Mesaj());
        }
        return (cikti, "");
    }

    /// <summary>Zip içindeki en büyük xml dosyasını akış hâlinde okur; her "User" elemanından
    /// VKN, unvan ve fatura posta kutusu etiketini çıkarır.</summary>
    public static IEnumerable<Kayit> Oku(string zipDosya)
    {
        using var zip = ZipFile.OpenRead(zipDosya);
        // Picks the entry to read: empty entries are skipped, .xml names come first, then the
        // largest size wins. An archive with no non-empty entry yields nothing.
        var entry = zip.Entries.Where(e => e.Length > 0)
                               .OrderByDescending(e => e.Name.EndsWith(".xml",
                                   StringComparison.OrdinalIgnoreCase))
                               .ThenByDescending(e => e.Length)
                               .FirstOrDefault();
        if (entry == null) yield break;
        using var stream = entry.Open();
        // DTDs are ignored and character checking is off, so invalid characters in the text do not
        // stop a very long read partway.
        using var xml = XmlReader.Create(stream, new XmlReaderSettings
        {
            IgnoreWhitespace = true,
            IgnoreComments = true,
            DtdProcessing = DtdProcessing.Ignore,
            CheckCharacters = false
        });
        while (xml.Read())
        {
            if (xml.NodeType != XmlNodeType.Element ||
                !xml.LocalName.Equals("User", StringComparison.OrdinalIgnoreCase)) continue;
            // State gathered per User element and reset for each one.
            string vkn = "", unvan = "", faturaAlias = "", digerAlias = "", belgeTuru = "", sonAlias = "";
            bool faturaBelgesi = false;
            // ReadSubtree limits the inner reads to this User element; disposing it moves the
            // outer reader past the element.
            using (var kullanici = xml.ReadSubtree())
            {
                string etiket = "";
                while (kullanici.Read())
                {
                    if (kullanici.NodeType == XmlNodeType.Element)
                    {
                        // Remembers the latest start tag so that following text is attributed to
                        // it; text is keyed by the innermost element opened before it.
                        etiket = kullanici.LocalName;
                        if (etiket.Equals("Document", StringComparison.OrdinalIgnoreCase))
                        {
                            // The latest Document element's type decides where any following urn:
                            // values go; one Invoice Document anywhere sets faturaBelgesi.
                            belgeTuru = kullanici.GetAttribute("type") ?? "";
                            if (belgeTuru.Equals("Invoice", StringComparison.OrdinalIgnoreCase))
                                faturaBelgesi = true;
                        }
                    }
                    else if (kullanici.NodeType == XmlNodeType.Text || kullanici.NodeType == XmlNodeType.CDATA)
                    {
                        string v = kullanici.Value.Trim();
                        // The first Identifier and the first Title win; later ones are ignored.
                        if (etiket.Equals("Identifier", StringComparison.OrdinalIgnoreCase) && vkn.Length == 0) vkn = v;
                        else if (etiket.Equals("Title", StringComparison.OrdinalIgnoreCase) && unvan.Length == 0) unvan = v;
                        else if (v.StartsWith("urn:", StringComparison.OrdinalIgnoreCase))
                        {
                            sonAlias = v;
                            if ((belgeTuru.Length == 0 || belgeTuru.Equals("Invoice", StringComparison.OrdinalIgnoreCase))
                                && faturaAlias.Length == 0) faturaAlias = v;
                            else if (digerAlias.Length == 0) digerAlias = v;
                        }
                        else if (etiket.Equals("DeletionTime", StringComparison.OrdinalIgnoreCase) && v.Length > 0
                                 && sonAlias.Length > 0)
                        {
                            if (faturaAlias == sonAlias) faturaAlias = "";
                            if (digerAlias == sonAlias) digerAlias = "";
                        }
                    }
                }
                vkn = EBelge.Rakam(vkn);
                // The other alias is used as a fallback only when no Invoice Document appeared and
                // no Document type was seen at all.
                if (faturaAlias.Length == 0 && !faturaBelgesi && belgeTuru.Length == 0) faturaAlias = digerAlias;
                // Only 10- or 11-digit VKNs that have an alias are yielded. Titles are uppercased
                // and cut to 250 characters and aliases to 200, matching the staging table's
                // column sizes.
                if ((vkn.Length == 10 || vkn.Length == 11) && faturaAlias.Length > 0)
                    yield return new Kayit(vkn, Kirp(Fmt.Up(unvan), 250), Kirp(faturaAlias, 200));
            }
        }
    }

    private static string Kirp(string s, int n) => s.Length > n ? s.Substring(0, n) : s;

    /// <summary>Kayıtları geçici tabloya toplu kopyalar, indeksler ve asıl tablonun yerine
    /// koyar. Kaydedilen mükellef sayısını döner; 0 ise eski liste değişmez.</summary>
    public static int Yukle(IEnumerable<Kayit> kayitlar,
                            Action<int> ilerleme = null, string surum = "")
    {
        // The staging table is dropped if a previous run left it behind, then created empty, so
        // each load starts from nothing.
        using var c = Db.Open();
        Db.Exec(c, null,
            "IF OBJECT_ID('dbo.TBL_PM_EFMUK_Y') IS NOT NULL DROP TABLE dbo.TBL_PM_EFMUK_Y;" +
            "CREATE TABLE dbo.TBL_PM_EFMUK_Y(VKN VARCHAR(11) NOT NULL," +
            " UNVAN NVARCHAR(250) NOT NULL, ALIAS VARCHAR(200) NOT NULL);");
        var dt = new DataTable();
        dt.Columns.Add("VKN", typeof(string));
        dt.Columns.Add("UNVAN", typeof(string));
        dt.Columns.Add("ALIAS", typeof(string));
        // Running count of rows copied, returned at the end and written to the settings value.
        int toplam = 0;

        // Flushes the buffered rows in one bulk-copy batch under a table lock, adds them to
        // toplam, clears the buffer and reports the new total.
        void Bas()
        {
            if (dt.Rows.Count == 0) return;
            using var bulk = new SqlBulkCopy(c, SqlBulkCopyOptions.TableLock, null)
            {
                DestinationTableName = "dbo.TBL_PM_EFMUK_Y",
                BulkCopyTimeout = 300,
                BatchSize = dt.Rows.Count
            };
            bulk.WriteToServer(dt);
            toplam += dt.Rows.Count;
            dt.Clear();
            ilerleme?.Invoke(toplam);
        }

        // Aynı vergi numarası birden çok kez gelebilir; ilki tutulur.
        var gorulen = new HashSet<long>();
        foreach (var k in kayitlar)
        {
            // Duplicates are detected by numeric value, and non-numeric VKNs are skipped. The
            // unique clustered index created below would fail on a repeated VKN. "0123456789" and
            // "00123456789" parse to the same number, so only the first is kept.
            if (!long.TryParse(k.Vkn, out var vknSayi)) continue;
            if (!gorulen.Add(vknSayi)) continue;
            dt.Rows.Add(k.Vkn, k.Unvan, k.Alias);
            // Buffers at most 20,000 rows before each flush, with a pause between batches when
            // Yavas is set.
            if (dt.Rows.Count >= 20_000) { Bas(); Thread.Sleep(Yavas ? 150 : 0); }
        }
        // Flushes the final partial batch.
        Bas();
        // Nothing loaded: the staging table is dropped and the live table and its setting stay
        // unchanged.
        if (toplam == 0)
        {
            Db.Exec(c, null, "DROP TABLE dbo.TBL_PM_EFMUK_Y");
            return 0;
        }
        try
        {
            // First tries the VKN index with page compression; if that statement fails for any
            // reason, it is retried without compression under a name that also carries tenths of a
            // second.
            Db.Exec(c, null, $"CREATE UNIQUE CLUSTERED INDEX IX_{Yeni}_{DateTime.Now:HHmmss} ON dbo.{Yeni}(VKN) " +
                             "WITH (DATA_COMPRESSION = PAGE)");
        }
        catch
        {
            Db.Exec(c, null, $"CREATE UNIQUE CLUSTERED INDEX IX_{Yeni}_{DateTime.Now:HHmmssf} ON dbo.{Yeni}(VKN)");
        }
        // The title index is built on the staging table before the swap, so searches are indexed
        // as soon as the new table goes live.
        UnvanIndeksi(c, Yeni);
        // Dropping the old table, renaming the staging table and updating the setting commit
        // together; if any step fails, the transaction is not committed.
        using (var tx = c.BeginTransaction())
        {
            Db.Exec(c, tx, "IF OBJECT_ID('dbo.TBL_PM_EFMUK') IS NOT NULL DROP TABLE dbo.TBL_PM_EFMUK; " +
                           "EXEC sp_rename 'dbo.TBL_PM_EFMUK_Y', 'TBL_PM_EFMUK';");
            // Upserts the EFMUK_LISTE value with the current time in invariant format, the loaded
            // count and the given version.
            Db.Exec(c, tx, "MERGE TBL_PM_AYAR AS t USING (SELECT @k AS ANAHTAR) AS s ON t.ANAHTAR=s.ANAHTAR " +
                           "WHEN MATCHED THEN UPDATE SET DEGER=@d WHEN NOT MATCHED THEN INSERT(ANAHTAR,DEGER) VALUES(@k,@d);",
                ("@k", AyarAnahtar),
                ("@d", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "|" + toplam + "|" + surum));
            tx.Commit();
        }
        return toplam;
    }

    private static void UnvanIndeksi(SqlConnection c, string tablo)
    {
        // If an index whose name matches LIKE 'IXU_%' already exists on the table, nothing is
        // done. An index built on the staging table keeps its name after the rename, so the live
        // table is then skipped.
        var var = Db.Scalar(c, null, "SELECT 1 FROM sys.indexes WHERE object_id=OBJECT_ID('dbo." + tablo +
                                     "') AND name LIKE 'IXU_%'");
        if (var != null && !(var is DBNull)) return;
        string ad = "IXU_" + tablo + "_" + DateTime.Now.ToString("HHmmssf");
        // Title index creation may take long on a full list, hence the 900-second timeout. If the
        // compressed form fails, the same name is retried without compression.
        using var komut = new SqlCommand($"CREATE NONCLUSTERED INDEX {ad} ON dbo.{tablo}(UNVAN) WITH (DATA_COMPRESSION = PAGE)", c)
        {
            CommandTimeout = 900
        };
        try
        {
            komut.ExecuteNonQuery();
        }
        catch
        {
            komut.CommandText = $"CREATE NONCLUSTERED INDEX {ad} ON dbo.{tablo}(UNVAN)";
            komut.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Adds the title index to the live table when it is missing; errors are only logged.
    /// </summary>
    public static void IndeksTamamla()
    {
        try
        {
            using var c = Db.Open();
            if (TabloVar(c)) UnvanIndeksi(c, Tablo);
        }
        catch (Exception ex)
        {
            Log.Write("e-Fatura mükellef indeksi: " + ex.Message);
        }
    }

    private static HttpRequestMessage SunucuIstek(string islem, Dictionary<string, string> govde)
    {
        // Posts the body, serialised as a JSON object of strings, to the license server address
        // with the operation name in the i query parameter.
        return new HttpRequestMessage(HttpMethod.Post, CevrimiciLisans.Sunucu + "?i=" + islem)
        {
            Content = new StringContent(JsonSerializer.Serialize(govde), Encoding.UTF8, "application/json")
        };
    }

    public static SunucuCevap SunucuSor(string anahtar, string kasaSurum)
    {
        // Reads a string property, returning "" when it is missing or not a JSON string.
        static string S(JsonElement m, string ad) =>
            m.TryGetProperty(ad, out var z) && z.ValueKind == JsonValueKind.String ? z.GetString() ?? "" : "";
        try
        {
            // The whole request, including reading the body, must finish within 25 seconds; a
            // timeout ends up in the catch below as "unreachable".
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(25));
            var govde = new Dictionary<string, string> { ["anahtar"] = anahtar };
            govde["surum"] = kasaSurum ?? "";
            using var istek = SunucuIstek("mukellef", govde);
            using var yanit = http.Send(istek, cts.Token);
            using var oku = new StreamReader(yanit.Content.ReadAsStream(), Encoding.UTF8);
            using var doc = JsonDocument.Parse(oku.ReadToEnd());
            var kok = doc.RootElement;
            // Without "ok": true the call fails, using the server's "mesaj" text or, if that is
            // empty, the HTTP status code.
            if (!kok.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True)
            {
                string mesaj = S(kok, "mesaj");
                return new SunucuCevap(false, mesaj.Length > 0 ? mesaj : "Sunucu HTTP " + (int)yanit.StatusCode,
                    false, "", "", 0, new List<SunucuDosya>());
            }
            // "ok" without "hazir": true means the server answered but has no list yet, which
            // SunucudanGuncelle reports as a reason to wait.
            if (!kok.TryGetProperty("hazir", out var hazir) || hazir.ValueKind != JsonValueKind.True)
                return new SunucuCevap(true, "", false, "", "", 0, new List<SunucuDosya>());
            var dosyalar = new List<SunucuDosya>();
            if (kok.TryGetProperty("dosyalar", out var liste) && liste.ValueKind == JsonValueKind.Array)
            {
                foreach (var d in liste.EnumerateArray())
                {
                    string ad = S(d, "ad");
                    // Every name must look like tam-<8 to 14 digits>.txt.gz or
                    // fark-<digits>.txt.gz, because the tam-/fark- prefix later picks the load
                    // path. One bad name rejects the whole answer.
                    if (!Regex.IsMatch(ad, "^(tam|fark)-\\d{8,14}\\.txt\\.gz$"))
                        return new SunucuCevap(false, "Sunucudan beklenmeyen dosya adı geldi.", false, "", "", 0,
                            new List<SunucuDosya>());
                    // A missing or non-integer size becomes 0.
                    long boyut = d.TryGetProperty("boyut", out var b) && b.TryGetInt64(out var bv) ? bv : 0L;
                    dosyalar.Add(new SunucuDosya(ad, boyut, S(d, "sha256"), S(d, "surum")));
                }
            }
            int adet = kok.TryGetProperty("adet", out var a) && a.TryGetInt32(out var av) ? av : 0;
            // The "yol" value, such as "tam" or "guncel", steers SunucudanGuncelle; adet defaults
            // to 0 when absent.
            return new SunucuCevap(true, "", true, S(kok, "yol"), S(kok, "surum"), adet, dosyalar);
        }
        catch (Exception ex)
        {
            return new SunucuCevap(false, "Lisans sunucusuna ulaşılamadı: " + ex.GetBaseException().Message,
                false, "", "", 0, new List<SunucuDosya>());
        }
    }

    public static (bool Ok, string Mesaj) SunucuIndir(string anahtar, SunucuDosya d, string hedef,
                                                      Action<int> yuzde = null)
    {
        try
        {
            // Starts with a 60-second limit for the request and headers; ResponseHeadersRead lets
            // the body be streamed to disk instead of buffered.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            var govde = new Dictionary<string, string>();
            govde["anahtar"] = anahtar;
            govde["ad"] = d.Ad;
            using var istek = SunucuIstek("mukellef-dosya", govde);
            using var yanit = http.Send(istek, HttpCompletionOption.ResponseHeadersRead, cts.Token);
            if (!yanit.IsSuccessStatusCode)
                return (false, "Sunucu dosyayı vermedi (HTTP " + (int)yanit.StatusCode + ").");
            using (var kaynak = yanit.Content.ReadAsStream(cts.Token))
            using (var cikis = File.Create(hedef))
            {
                var tampon = new byte[65536];
                long inen = 0;
                int sonYuzde = -1;
                while (true)
                {
                    // The limit is pushed forward on every read, so cancellation means 60 seconds
                    // passed with no data, not a 60-second total.
                    cts.CancelAfter(TimeSpan.FromSeconds(60));
                    int okunan = kaynak.ReadAsync(tampon.AsMemory(0, tampon.Length), cts.Token)
                                       .AsTask().GetAwaiter().GetResult();
                    if (okunan <= 0) break;
                    cikis.Write(tampon, 0, okunan);
                    inen += okunan;
                    // Stops once more than the stated size plus 1024 bytes has arrived: with Boyut
                    // 1,000,000 the limit is 1,001,024. With Boyut 0 the limit is 1,025 bytes.
                    if (inen > Math.Max(d.Boyut, 1L) + 1024L)
                        return (false, "Dosya beklenenden büyük geldi.");
                    if (d.Boyut > 0)
                    {
                        // Percent is computed with integer math and reported only when it changes:
                        // 500,000 of 1,000,000 gives 50.
                        int y = (int)(inen * 100L / d.Boyut);
                        if (y != sonYuzde)
                        {
                            sonYuzde = y;
                            yuzde?.Invoke(y);
                        }
                    }
                    if (Yavas) Thread.Sleep(5);
                }
            }
            // After the download the exact size is checked when known, then the file's SHA-256 hex
            // is compared with the server's value, ignoring case.
            if (d.Boyut > 0 && new FileInfo(hedef).Length != d.Boyut)
                return (false, "Dosya yarım indi.");
            using (var fs = File.OpenRead(hedef))
            {
                if (!string.Equals(Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant(), d.Sha256,
                        StringComparison.OrdinalIgnoreCase))
                    return (false, "İndirilen dosya bozuk (özet tutmadı).");
            }
            return (true, "");
        }
        catch (OperationCanceledException)
        {
            // Raised when the 60-second inactivity limit above cancels a read or the request.
            return (false, "İndirme durdu: 60 saniyedir veri gelmiyor.");
        }
        catch (Exception ex)
        {
            return (false, "İndirilemedi: " + ex.GetBaseException().Message);
        }
    }

    /// <summary>
    /// Streams non-empty lines from the gzip file; the file stays open until enumeration ends or is
    /// abandoned.
    /// </summary>
    private static IEnumerable<string> GzSatirlar(string gz)
    {
        using var fs = File.OpenRead(gz);
        using var acilan = new GZipStream(fs, CompressionMode.Decompress);
        using var oku = new StreamReader(acilan, Encoding.UTF8);
        string satir;
        while ((satir = oku.ReadLine()) != null)
        {
            if (satir.Length > 0) yield return satir;
        }
    }

    /// <summary>Tam liste: her satır VKN, alias, unvan (sekmeyle ayrılmış).</summary>
    public static IEnumerable<Kayit> TamOku(string gz)
    {
        // Each line is VKN, alias, title separated by tabs. Lines with fewer than three fields, a
        // VKN that is not 10 or 11 characters after EBelge.Rakam, or an empty alias are skipped;
        // extra fields are ignored.
        foreach (var satir in GzSatirlar(gz))
        {
            var alan = satir.Split('\t');
            if (alan.Length < 3) continue;
            string vkn = EBelge.Rakam(alan[0]);
            if (vkn.Length != 10 && vkn.Length != 11) continue;
            if (alan[1].Length == 0) continue;
            yield return new Kayit(vkn, Kirp(Fmt.Up(alan[2]), 250), Kirp(alan[1], 200));
        }
    }

    /// <summary>Fark dosyası: "-" VKN (silinen) ya da "+" VKN alias unvan (eklenen/değişen).</summary>
    public static IEnumerable<(bool Sil, Kayit Veri)> FarkOku(string gz)
    {
        // Example: "-\t1234567890" yields a delete, and "+\t1234567890\talias\ttitle" yields an
        // add or update. A "+" line without four fields or with an empty alias is skipped, as is
        // any other marker.
        foreach (var satir in GzSatirlar(gz))
        {
            var alan = satir.Split('\t');
            if (alan.Length < 2) continue;
            string vkn = EBelge.Rakam(alan[1]);
            if (vkn.Length != 10 && vkn.Length != 11) continue;
            if (alan[0] == "-")
                yield return (true, new Kayit(vkn, "", ""));
            else if (alan[0] == "+" && alan.Length >= 4 && alan[2].Length > 0)
                yield return (false, new Kayit(vkn, Kirp(Fmt.Up(alan[3]), 250), Kirp(alan[2], 200)));
        }
    }

    public static int FarkUygula(IEnumerable<(bool Sil, Kayit Veri)> degisiklikler, string yeniSurum)
    {
        // Only the last change for each VKN is kept: "+" then "-" for the same number becomes just
        // a delete.
        var son = new Dictionary<string, (bool Sil, Kayit Veri)>();
        foreach (var d in degisiklikler) son[d.Veri.Vkn] = d;

        using var c = Db.Open();
        // Diffs need an existing table to apply to; without one this throws, which
        // SunucudanGuncelle turns into its failure message.
        if (!TabloVar(c))
            throw new InvalidOperationException("Kasada mükellef listesi yok; önce tam liste gerekir.");
        // The temp table lives as long as this connection. Its collation is forced to the database
        // default so joins against the live table compare cleanly.
        Db.Exec(c, null, "CREATE TABLE #f(VKN VARCHAR(11) COLLATE DATABASE_DEFAULT NOT NULL PRIMARY KEY, " +
                         "UNVAN NVARCHAR(250) COLLATE DATABASE_DEFAULT NOT NULL, " +
                         "ALIAS VARCHAR(200) COLLATE DATABASE_DEFAULT NOT NULL, SIL BIT NOT NULL)");
        var dt = new DataTable();
        dt.Columns.Add("VKN", typeof(string));
        dt.Columns.Add("UNVAN", typeof(string));
        dt.Columns.Add("ALIAS", typeof(string));
        dt.Columns.Add("SIL", typeof(bool));
        foreach (var d in son.Values)
            dt.Rows.Add(d.Veri.Vkn, d.Veri.Unvan, d.Veri.Alias, d.Sil);
        // The bulk copy into #f runs before the transaction, so only the changes to the live table
        // and the setting commit together.
        if (dt.Rows.Count > 0)
        {
            using var bulk = new SqlBulkCopy(c) { DestinationTableName = "#f", BulkCopyTimeout = 300 };
            bulk.WriteToServer(dt);
        }
        using var tx = c.BeginTransaction();
        // Deletes first, then updates existing rows, then inserts VKNs not yet present; this order
        // keeps the live table free of duplicate VKNs.
        using (var komut = new SqlCommand(
                   "DELETE t FROM dbo.TBL_PM_EFMUK t JOIN #f f ON f.VKN=t.VKN WHERE f.SIL=1; " +
                   "UPDATE t SET UNVAN=f.UNVAN, ALIAS=f.ALIAS FROM dbo.TBL_PM_EFMUK t JOIN #f f ON f.VKN=t.VKN WHERE f.SIL=0; " +
                   "INSERT INTO dbo.TBL_PM_EFMUK(VKN,UNVAN,ALIAS) SELECT f.VKN,f.UNVAN,f.ALIAS FROM #f f " +
                   "WHERE f.SIL=0 AND NOT EXISTS(SELECT 1 FROM dbo.TBL_PM_EFMUK t WHERE t.VKN=f.VKN);", c, tx)
               { CommandTimeout = 600 })
        {
            komut.ExecuteNonQuery();
        }
        // The setting stores the full table count after the diff, while the method returns the
        // number of distinct VKNs changed.
        int adet = Convert.ToInt32(Db.Scalar(c, tx, "SELECT COUNT(*) FROM dbo.TBL_PM_EFMUK"));
        Db.Exec(c, tx, "MERGE TBL_PM_AYAR AS t USING (SELECT @k AS ANAHTAR) AS s ON t.ANAHTAR=s.ANAHTAR " +
                       "WHEN MATCHED THEN UPDATE SET DEGER=@d WHEN NOT MATCHED THEN INSERT(ANAHTAR,DEGER) VALUES(@k,@d);",
            ("@k", AyarAnahtar),
            ("@d", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "|" + adet + "|" + yeniSurum));
        tx.Commit();
        return son.Count;
    }

    /// <summary>
    /// Files are handled in the server's order. A full list replaces the table through Yukle, and
    /// each diff is applied to whatever table is current. Work already committed stays in place if
    /// a later file fails.
    /// </summary>
    public static (bool Ok, string Mesaj, int Adet) DosyalariIsle(string yol, List<(SunucuDosya Dosya, string Yerel)> dosyalar)
    {
        int adet = 0;
        foreach (var (dosya, yerel) in dosyalar)
        {
            if (dosya.Ad.StartsWith("tam-", StringComparison.Ordinal))
            {
                int n = Yukle(TamOku(yerel), null, dosya.Surum);
                // An empty full list stops processing; the count of earlier files is still
                // returned with the failure.
                if (n == 0)
                    return (false, "Sunucudan gelen tam liste boş çıktı; kasadaki liste değişmedi.", adet);
                adet += n;
            }
            else
            {
                adet += FarkUygula(FarkOku(yerel), dosya.Surum);
            }
        }
        return (true, "", adet);
    }

    public static (bool Ok, string Mesaj, string Yol, int Adet, bool Bekle) SunucudanGuncelle(
        string anahtar, Action<string> durum = null)
    {
        // Bekle (wait) is true when retrying later is the right response: no license key, or the
        // server list is not ready.
        if (string.IsNullOrWhiteSpace(anahtar))
            return (false, "Çevrimiçi lisans anahtarı yok.", "", 0, true);
        if (Interlocked.Exchange(ref calisiyor, 1) != 0)
            return (false, "Mükellef listesi şu anda zaten güncelleniyor.", "", 0, false);
        var geciciler = new List<string>();
        try
        {
            // The stored version is sent only when the table has rows, so an empty table asks the
            // server for a full list.
            var cevap = SunucuSor(anahtar, Durum().Adet > 0 ? Surum() : "");
            if (!cevap.Ok) return (false, cevap.Hata, "", 0, false);
            if (!cevap.Hazir)
                return (false, "Lisans sunucusunda mükellef listesi henüz hazır değil.", "", 0, true);
            // "guncel" or an empty file list means there is nothing to download.
            if (cevap.Yol == "guncel" || cevap.Dosyalar.Count == 0)
                return (true, "Liste güncel.", "guncel", 0, false);

            var inenler = new List<(SunucuDosya Dosya, string Yerel)>();
            foreach (var dosya in cevap.Dosyalar)
            {
                // Each temp path is recorded before its download starts, so the finally block
                // deletes partly written files too.
                string yerel = Path.Combine(Path.GetTempPath(), "pm-efmuk-" + Guid.NewGuid().ToString("N") + ".gz");
                geciciler.Add(yerel);
                durum?.Invoke(cevap.Yol == "tam"
                    ? "e-Fatura mükellef listesi indiriliyor…"
                    : "e-Fatura mükellef değişiklikleri alınıyor…");
                var (ok, hata) = SunucuIndir(anahtar, dosya, yerel, yz =>
                {
                    // Full-list progress is shown only at multiples of 10 percent; diff downloads
                    // show no percentage.
                    if (cevap.Yol == "tam" && yz % 10 == 0)
                        durum?.Invoke($"e-Fatura mükellef listesi indiriliyor… %{yz}");
                });
                // One failed download stops the whole update before anything is written to the
                // database.
                if (!ok) return (false, hata, cevap.Yol, 0, false);
                inenler.Add((dosya, yerel));
            }
            durum?.Invoke("Liste kasaya işleniyor…");
            var sonuc = DosyalariIsle(cevap.Yol, inenler);
            return (sonuc.Ok,
                sonuc.Ok
                    ? cevap.Yol == "tam" ? $"{sonuc.Adet:N0} mükellef kaydedildi." : $"{sonuc.Adet:N0} değişiklik işlendi."
                    : sonuc.Mesaj,
                cevap.Yol, sonuc.Adet, false);
        }
        catch (Exception ex)
        {
            Log.Write("e-Fatura mükellef listesi (sunucu): " + ex);
            return (false, "Liste güncellenemedi: " + ex.GetBaseException().Message, "", 0, false);
        }
        finally
        {
            foreach (var gecici in geciciler)
            {
                try { File.Delete(gecici); } catch (Exception ex) { Log.Sessiz(ex); }
            }
            Interlocked.Exchange(ref calisiyor, 0);
        }
    }

    /// <summary>Günde bir kez lisans sunucusundan listeyi arka planda günceller.</summary>
    public static void GunlukGuncelle(Ayarlar a, Action<(bool Ok, string Mesaj, string Yol, int Adet)> bitti = null)
    {
        // Skips when network use is forbidden, when Tanitim.Acik is set, when a refresh is
        // running, or when an attempt started within the last hour.
        if (EBelge.AgYasak || Tanitim.Acik || Calisiyor || DateTime.Now - sonDeneme < TimeSpan.FromHours(1))
            return;
        string anahtar;
        try
        {
            LisansDurumu lisans = CevrimiciLisans.Durum;
            // Requires an online license with the EBELGE module; any error while reading the
            // license ends the call quietly.
            if (!lisans.Var || !CevrimiciLisans.ModulAcik("EBELGE")) return;
            anahtar = lisans.Anahtar;
        }
        catch
        {
            return;
        }
        if (string.IsNullOrWhiteSpace(anahtar)) return;
        try
        {
            // EFMUK_BAKIS holds the date of the last successful check, so at most one successful
            // check runs per day. It is written only on success, so failures are retried after the
            // hourly throttle.
            if (Db.Scalar("SELECT DEGER FROM TBL_PM_AYAR WHERE ANAHTAR='EFMUK_BAKIS'") as string ==
                DateTime.Today.ToString("yyyy-MM-dd"))
                return;
        }
        catch
        {
            return;
        }
        // Set before the thread starts, so a second call within the hour returns even if this run
        // fails.
        sonDeneme = DateTime.Now;
        // The work runs on a low-priority background thread with Yavas on; bitti is invoked on
        // that thread, not on the caller's.
        new Thread(() =>
        {
            Yavas = true;
            try
            {
                var sonuc = SunucudanGuncelle(anahtar);
                if (sonuc.Ok)
                {
                    try
                    {
                        Db.Exec("MERGE TBL_PM_AYAR AS t USING (SELECT 'EFMUK_BAKIS' AS ANAHTAR) AS s ON t.ANAHTAR=s.ANAHTAR " +
                                "WHEN MATCHED THEN UPDATE SET DEGER=@d WHEN NOT MATCHED THEN INSERT(ANAHTAR,DEGER) VALUES('EFMUK_BAKIS',@d);",
                            ("@d", DateTime.Today.ToString("yyyy-MM-dd")));
                    }
                    catch (Exception ex) { Log.Sessiz(ex); }
                }
                else
                {
                    Log.Write("e-Fatura mükellef listesi (sunucu): " + sonuc.Mesaj);
                }
                bitti?.Invoke((sonuc.Ok, sonuc.Mesaj, sonuc.Yol, sonuc.Adet));
            }
            catch (Exception ex)
            {
                Log.Sessiz(ex);
            }
            finally
            {
                Yavas = false;
            }
        })
        { IsBackground = true, Priority = ThreadPriority.Lowest, Name = "efmukellef-gunluk" }.Start();
    }

    public static bool YenilemeGerekli()
    {
        var (tarih, adet) = Durum();
        // True when no list is loaded or the last load is at least YenilemeGun days old: a load
        // eight days ago gives true, one six days ago false.
        return adet == 0 || DateTime.Now - tarih >= TimeSpan.FromDays(YenilemeGun);
    }

    /// <summary>Liste yoksa ya da eskidiyse entegratörden arka planda yeniler.</summary>
    public static void GerekirseGuncelle(Ayarlar a, Action<(bool Ok, string Mesaj, int Adet)> bitti = null)
    {
        // Refreshes through the integrator path only when e-documents are active for these
        // settings and the list is missing or stale. It has no hourly throttle; a run that starts
        // between this check and Guncelle's guard gets the "already downloading" result.
        if (EBelge.AgYasak || Tanitim.Acik || !EBelge.Aktif(a) || Calisiyor || !YenilemeGerekli())
            return;
        new Thread(() =>
        {
            Yavas = true;
            try
            {
                var sonuc = Guncelle(a);
                bitti?.Invoke(sonuc);
            }
            catch (Exception ex)
            {
                Log.Sessiz(ex);
            }
            finally
            {
                Yavas = false;
            }
        })
        { IsBackground = true, Priority = ThreadPriority.Lowest, Name = "efmukellef" }.Start();
    }

    /// <summary>
    /// One taxpayer row: VKN, uppercased title and alias, as stored in the table.
    /// </summary>
    public record Kayit(string Vkn, string Unvan, string Alias);

    /// <summary>
    /// A file the license server offers: its name, size in bytes (0 when unknown), SHA-256 hex and
    /// the version recorded after it loads.
    /// </summary>
    public record SunucuDosya(string Ad, long Boyut, string Sha256, string Surum);

    /// <summary>
    /// SunucuSor's answer: Hata carries the failure text, Hazir says whether the list is ready, and
    /// Yol names the update path the server chose.
    /// </summary>
    public record SunucuCevap(bool Ok, string Hata, bool Hazir, string Yol, string Surum, int Adet,
                              List<SunucuDosya> Dosyalar);
}
