/*
 * Produces and checks licenses tied to one machine. CihazKodu hashes the registry MachineGuid, the
 * system volume serial and the processor count into a short device code. KodUret turns that code
 * plus firm data and dates into an 18-digit code via HMAC over an embedded key, and Dogrula checks
 * device, code, date range and a clock-rollback stamp. Licenses move as pasted text
 * (AnahtarYaz/AnahtarOku) and are stored by Kaydet/Oku as AES ciphertext with an HMAC tag keyed
 * per device. E-document keys (EB1) use their own payload prefix; both checks return "" when
 * valid, else a message.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Globalization;

namespace OblaLin
{
    /// <summary>
    /// Yazılımsal lisans. Lisans bilgileri AES ile şifrelenip doğrulama kodu (HMAC) eklenerek
    /// LISANS.TH dosyasına kaydedilir. Şifreleme anahtarı yazılımın koduna gömülüdür; dosyadaki
    /// bilgi okunamaz ve elle değiştirilemez. Lisans kodu cihaz kodu, firma bilgileri ve süre ile
    /// üretildiği için başka bir cihazda geçerli olamaz.
    /// </summary>
    public class LisansBilgi
    {
        /// <summary>
        /// Both codes are compared only after SadeceRakamHarf, so dashes, spaces and letter case in
        /// them do not matter.
        /// </summary>
        public string CihazKodu = "", LisansKodu = "";
        public string FirmaAdi = "", Yetkili = "", Il = "", Ilce = "";
        public System.DateTime Baslangic = System.DateTime.Today, Bitis = System.DateTime.Today.AddYears(1);
        /// <summary>
        /// MinValue means no stamp, and Dogrula then skips the rollback check; Paketle stores it to
        /// the minute.
        /// </summary>
        public System.DateTime SonKullanim = System.DateTime.MinValue;   // tarih geri alma tespiti için
    }

    public static class Lisans
    {
        public const string DosyaAdi = "LISANS.TH";
        /// <summary>
        /// Normal upper-cases with this Turkish culture, where "i" becomes "İ", so the signed
        /// payload differs from an invariant upper-casing of the same text.
        /// </summary>
        static readonly System.Globalization.CultureInfo Tr = new System.Globalization.CultureInfo("tr-TR");

        // WMI başlatılmadan okunan volume seri (interop)
        [System.Runtime.InteropServices.DllImport("kernel32.dll",
            CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        static extern bool GetVolumeInformation(string root, System.Text.StringBuilder name, int nameLen,
            out uint serial, out uint maxComp, out uint flags, System.Text.StringBuilder fs, int fsLen);

        // ---- Gömülü anahtar (parçalar halinde) ----
        static byte[] Anahtar()
        {
            // The bytes returned here key every HMAC in this class and feed DosyaAnahtari, so any
            // change invalidates all issued license codes, EB keys and saved license files.
            byte[] p1 = new byte[13];
            byte[] p2 = new byte[14];
            byte[] p3 = new byte[10];
            var toplam = new byte[p1.Length + p2.Length + p3.Length];
            System.Buffer.BlockCopy(p1, 0, toplam, 0, p1.Length);
            System.Buffer.BlockCopy(p2, 0, toplam, p1.Length, p2.Length);
            System.Buffer.BlockCopy(p3, 0, toplam, p1.Length + p2.Length, p3.Length);
            for (int i = 0; i < toplam.Length; i++) toplam[i] ^= (byte)(90 + i * 7);
            return toplam;
        }

        // ---- Cihaz kodu (MachineGuid + disk serisi + CPU sayısı; anakart DEĞİL) ----
        static string MakineGuid()
        {
            try
            {
                // Opens the 64-bit registry view so a 32-bit process reads the same MachineGuid;
                // any failure yields "", and the device code is then built without it.
                using var baz = Microsoft.Win32.RegistryKey.OpenBaseKey(
                    Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
                using var key = baz.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                return key?.GetValue("MachineGuid")?.ToString() ?? "";
            }
            catch { return ""; }
        }

        static string DiskSeri()
        {
            try
            {
                // Serial of the volume holding the system directory, as eight uppercase hex
                // digits; on failure it logs and returns "", which changes the device code.
                if (GetVolumeInformation(System.IO.Path.GetPathRoot(System.Environment.SystemDirectory),
                    new System.Text.StringBuilder(256), 256, out uint seri, out uint _, out uint _, new System.Text.StringBuilder(256), 256))
                    return seri.ToString("X8");
            }
            catch (System.Exception e)
            {
                Log.Sessiz(e, "DiskSeri");
            }
            return "";
        }

        public static string CihazKodu()
        {
            // Fields are joined with "|" after a fixed prefix; the GUID is upper-cased so its
            // casing cannot change the hash.
            string ham = "TH|" + MakineGuid().ToUpperInvariant() + "|" + DiskSeri() + "|" + System.Environment.ProcessorCount;
            byte[] h;
            using (var sha = SHA256.Create()) h = sha.ComputeHash(Encoding.UTF8.GetBytes(ham));
            // okunabilirlik için 4 parça: XXXX-XXXX-XXXX-XXXX
            var sb = new StringBuilder();
            // Only the first 8 hash bytes are used, giving 16 hex characters with a dash before
            // bytes 2, 4 and 6, e.g. "A1B2-C3D4-E5F6-0718".
            for (int i = 0; i < 8; i++) { if (i > 0 && i % 2 == 0) sb.Append('-'); sb.Append(h[i].ToString("X2")); }
            return sb.ToString();
        }

        // ---- Lisans kodu ----
        public static string Normal(string s)
        {
            // Trims, upper-cases in Turkish and collapses each whitespace run to one space, e.g. "
            // yeni   firma " becomes "YENİ FİRMA"; null gives "".
            if (s == null) return "";
            var sb = new StringBuilder();
            bool bosluk = false;
            foreach (char c in s.Trim().ToUpper(Tr))
            {
                if (char.IsWhiteSpace(c)) { if (!bosluk) sb.Append(' '); bosluk = true; continue; }
                sb.Append(c); bosluk = false;
            }
            return sb.ToString();
        }
        static string SadeceRakamHarf(string s)
        {
            var sb = new StringBuilder();
            // Keeps only letters and digits, upper-cased invariantly, e.g. "a1b2-c3d4" becomes
            // "A1B2C3D4".
            foreach (char c in (s ?? "").ToUpperInvariant()) if (char.IsLetterOrDigit(c)) sb.Append(c);
            return sb.ToString();
        }
        /// <summary>
        /// The exact text KodUret signs; changing any field, its normalisation, the order or the
        /// date format changes every code. Dates count only to the day.
        /// </summary>
        static string Yuk(LisansBilgi b) =>
            SadeceRakamHarf(b.CihazKodu) + "|" + Normal(b.FirmaAdi) + "|" + Normal(b.Yetkili) + "|" +
            Normal(b.Il) + "|" + Normal(b.Ilce) + "|" +
            b.Baslangic.ToString("yyyyMMdd") + "|" + b.Bitis.ToString("yyyyMMdd");
        public static string KodUret(LisansBilgi b)
        {
            byte[] h;
            using (var hm = new HMACSHA256(Anahtar())) h = hm.ComputeHash(Encoding.UTF8.GetBytes(Yuk(b)));
            // The first 8 HMAC bytes are read as a ulong in machine byte order, reduced mod 10^18
            // and zero-padded to 18 digits, then grouped 4-4-6-4, e.g. 123456789012345678 gives
            // "1234-5678-901234-5678".
            ulong sayi = System.BitConverter.ToUInt64(h, 0) % 1000000000000000000UL;   // 18 hane
            string raw = sayi.ToString("D18");
            return raw.Substring(0, 4) + "-" + raw.Substring(4, 4) + "-" + raw.Substring(8, 6) + "-" + raw.Substring(14, 4);
        }
        // ---- Elektronik belge lisansı (ayrı anahtar öneki) ----
        public static string EbelgeKodUret(string cihazKodu, System.DateTime bitis)
        {
            // The "EBELGE" prefix keeps this payload apart from license payloads under the same
            // key; only the device code and end date are signed.
            string yuk = "EBELGE|" + SadeceRakamHarf(cihazKodu) + "|" + bitis.ToString("yyyyMMdd");
            byte[] h;
            using (var hm = new HMACSHA256(Anahtar())) h = hm.ComputeHash(Encoding.UTF8.GetBytes(yuk));
            ulong sayi = System.BitConverter.ToUInt64(h, 0) % 1000000000000UL;   // 12 hane
            // The end date travels in clear so EbelgeDogrula can rebuild the code from it.
            return "EB1." + bitis.ToString("yyyyMMdd") + "." + sayi.ToString("D12");
        }

        /// <summary>Boş/bozuk/başka cihaz/süresi dolmuş durumlarını denetler; geçerliyse boş döner.</summary>
        public static string EbelgeDogrula(string anahtar, string cihazKodu, System.DateTime bugun)
        {
            // Removing whitespace and upper-casing lets keys pasted with spaces, line breaks or
            // lower case still match.
            string k = new string((anahtar ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();
            if (k.Length == 0) return "tanımlı değil";
            var p = k.Split('.');
            if (p.Length != 3 || p[0] != "EB1" || p[2].Length != 12 || !p[2].All(char.IsDigit))
                return "anahtar biçimi hatalı";
            if (!System.DateTime.TryParseExact(p[1], "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out System.DateTime bitis)) return "anahtar biçimi hatalı";
            // Rebuilding the whole key from this device and the parsed date and comparing it whole
            // ties the key to the device and rejects an edited date in the same step.
            if (EbelgeKodUret(cihazKodu, bitis) != k) return "anahtar bu bilgisayara ait değil";
            // Inclusive: the key is still valid on its end date.
            if (bugun.Date > bitis.Date) return "süresi " + bitis.ToString("dd.MM.yyyy") + " tarihinde doldu";
            return "";
        }
        /// <summary>
        /// Compares letters and digits only, so a code typed without dashes still passes.
        /// </summary>
        public static bool KodDogru(LisansBilgi b) => SadeceRakamHarf(b.LisansKodu) == SadeceRakamHarf(KodUret(b));

        // ---- Taşınabilir anahtar: metni kopyala/yapıştır. ----
        public static string AnahtarYaz(LisansBilgi b)
        {
            // Eight fields in a fixed order; AnahtarOku reads them back by index 0 to 7.
            string ham = string.Join("\n", new[] { b.CihazKodu, b.FirmaAdi, b.Yetkili, b.Il, b.Ilce,
                b.Baslangic.ToString("yyyyMMdd"), b.Bitis.ToString("yyyyMMdd"), b.LisansKodu });
            // Base64url without "=" padding, so the text holds only letters, digits, "-", "_" and
            // the "THL1." prefix.
            string b64 = System.Convert.ToBase64String(Encoding.UTF8.GetBytes(ham)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            return "THL1." + b64;
        }
        public static LisansBilgi AnahtarOku(string metin, out string hata)
        {
            hata = "";
            try
            {
                string t = new string((metin ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray());
                // The prefix is searched for anywhere, ignoring case, so extra text pasted before
                // it is skipped; everything after it is decoded.
                int ilk = t.IndexOf("THL1.", System.StringComparison.OrdinalIgnoreCase);
                if (ilk < 0) { hata = "Anahtar THL1. ile başlamalı — LisansUretici'den «Anahtarı Kopyala» ile alın."; return null; }
                string b64 = t.Substring(ilk + 5).Replace('-', '+').Replace('_', '/');
                // Restores padding to a multiple of four, e.g. a length of 10 gets two "=".
                b64 = b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '=');
                var p = Encoding.UTF8.GetString(System.Convert.FromBase64String(b64)).Split('\n');
                // Fewer than eight parts means a truncated paste; extra parts are ignored.
                if (p.Length < 8) { hata = "Anahtar eksik kopyalanmış."; return null; }
                // No code check happens here; KodDogru and Dogrula do that. A bad date or bad
                // base64 throws and ends in the catch below.
                return new LisansBilgi { CihazKodu = p[0], FirmaAdi = p[1], Yetkili = p[2], Il = p[3], Ilce = p[4],
                    Baslangic = System.DateTime.ParseExact(p[5], "yyyyMMdd", null),
                    Bitis = System.DateTime.ParseExact(p[6], "yyyyMMdd", null), LisansKodu = p[7] };
            }
            catch { hata = "Anahtar çözülemedi; metnin tamamının kopyalandığından emin olun."; return null; }
        }

        // ---- Dosya: AES-256 + HMAC-256 (Encrypt-then-MAC) ----
        static byte[] DosyaAnahtari(string cihazKodu)
        {
            // SHA-256 of the embedded key plus "LISANS.TH|" and the device code gives a 32-byte
            // AES-256 key, so a file from another device fails the MAC check in Oku.
            using var sha = SHA256.Create();
            byte[] yuk = Encoding.UTF8.GetBytes("LISANS.TH|" + SadeceRakamHarf(cihazKodu));
            byte[] anahtar = Anahtar(), birlestir = new byte[anahtar.Length + yuk.Length];
            System.Buffer.BlockCopy(anahtar, 0, birlestir, 0, anahtar.Length);
            System.Buffer.BlockCopy(yuk, 0, birlestir, anahtar.Length, yuk.Length);
            return sha.ComputeHash(birlestir);
        }
        static string Kodla(string x) => System.Convert.ToBase64String(Encoding.UTF8.GetBytes(x ?? ""));
        static string Cozum(string x) => Encoding.UTF8.GetString(System.Convert.FromBase64String(x));
        /// <summary>
        /// Ten newline-separated lines: a version tag, six base64 text fields, so newlines inside
        /// values cannot break the split, then three dates. Coz reads exactly these positions.
        /// </summary>
        static string Paketle(LisansBilgi b) =>
            "TH1\n" + Kodla(b.CihazKodu) + "\n" + Kodla(b.LisansKodu) + "\n" + Kodla(b.FirmaAdi) + "\n" + Kodla(b.Yetkili) + "\n" +
            Kodla(b.Il) + "\n" + Kodla(b.Ilce) + "\n" + b.Baslangic.ToString("yyyyMMdd") + "\n" + b.Bitis.ToString("yyyyMMdd") + "\n" + b.SonKullanim.ToString("yyyyMMddHHmm");
        static LisansBilgi Coz(string s)
        {
            // A wrong tag or too few lines gives null; bad base64 or dates throw and are caught in
            // Oku.
            var p = s.Split('\n'); if (p.Length < 10 || p[0] != "TH1") return null;
            return new LisansBilgi {
                CihazKodu = Cozum(p[1]), LisansKodu = Cozum(p[2]), FirmaAdi = Cozum(p[3]), Yetkili = Cozum(p[4]),
                Il = Cozum(p[5]), Ilce = Cozum(p[6]),
                Baslangic = System.DateTime.ParseExact(p[7], "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture),
                Bitis = System.DateTime.ParseExact(p[8], "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture),
                SonKullanim = System.DateTime.ParseExact(p[9], "yyyyMMddHHmm", System.Globalization.CultureInfo.InvariantCulture),
            };
        }
        public static void Kaydet(string klasor, LisansBilgi b)
        {
            byte[] pay = Encoding.UTF8.GetBytes(Paketle(b));
            using var aes = Aes.Create();
            // The same derived key serves AES and the HMAC; each save draws a new random IV.
            aes.Key = DosyaAnahtari(b.CihazKodu); aes.GenerateIV();
            byte[] sifreli; using (var e = aes.CreateEncryptor()) sifreli = e.TransformFinalBlock(pay, 0, pay.Length);
            // The MAC covers IV and ciphertext (encrypt-then-MAC), so a change to either is caught
            // before decrypting.
            byte[] mac; using (var h = new HMACSHA256(aes.Key)) mac = h.ComputeHash(Birlestir(aes.IV, sifreli));
            // FileMode.Create replaces any existing license file.
            using var fs = new System.IO.FileStream(System.IO.Path.Combine(klasor, DosyaAdi), System.IO.FileMode.Create, System.IO.FileAccess.Write);
            // Layout: 4-byte header, 16-byte IV, 32-byte MAC, then ciphertext from offset 52; Oku
            // checks the first three header bytes.
            fs.Write(new byte[] { 0x54, 0x48, 0x4C, 0x01 }, 0, 4);
            fs.Write(aes.IV, 0, 16); fs.Write(mac, 0, 32); fs.Write(sifreli, 0, sifreli.Length);
        }
        static byte[] Birlestir(byte[] a, byte[] b)
        { byte[] r = new byte[a.Length + b.Length]; System.Buffer.BlockCopy(a, 0, r, 0, a.Length); System.Buffer.BlockCopy(b, 0, r, a.Length, b.Length); return r; }
        public static LisansBilgi Oku(string klasor, string cihazKodu)
        {
            try
            {
                byte[] dosya = System.IO.File.ReadAllBytes(System.IO.Path.Combine(klasor, DosyaAdi));
                // 68 is the 52-byte header plus at least one 16-byte AES block.
                if (dosya.Length < 68 || dosya[0] != 0x54 || dosya[1] != 0x48 || dosya[2] != 0x4C) return null;
                byte[] iv = new byte[16], mac = new byte[32], sifreli = new byte[dosya.Length - 52];
                System.Buffer.BlockCopy(dosya, 4, iv, 0, 16); System.Buffer.BlockCopy(dosya, 20, mac, 0, 32);
                System.Buffer.BlockCopy(dosya, 52, sifreli, 0, sifreli.Length);
                byte[] anahtar = DosyaAnahtari(cihazKodu);
                byte[] usturMac; using (var h = new HMACSHA256(anahtar)) usturMac = h.ComputeHash(Birlestir(iv, sifreli));
                // All 32 bytes are compared; any mismatch returns null, e.g. for a file from
                // another device or an edited file.
                bool ayni = true; for (int i = 0; i < 32; i++) if (usturMac[i] != mac[i]) ayni = false;
                if (!ayni) return null;
                using var aes = Aes.Create(); aes.Key = anahtar; aes.IV = iv;
                using var d = aes.CreateDecryptor();
                return Coz(Encoding.UTF8.GetString(d.TransformFinalBlock(sifreli, 0, sifreli.Length)));
            }
            catch { return null; }
        }

        /// <summary>
        /// Checks run in this order and the first failure's message is returned, so an expired
        /// license reports expiry before any rollback message; "" means valid.
        /// </summary>
        public static string Dogrula(LisansBilgi b, string buCihaz, System.DateTime simdi)
        {
            if (b == null) return "Lisans bulunamadı.";
            if (SadeceRakamHarf(b.CihazKodu) != SadeceRakamHarf(buCihaz)) return "Lisans bu bilgisayara ait değil.";
            if (!KodDogru(b)) return "Lisans kodu bilgilerle eşleşmiyor.";
            if (b.Bitis < b.Baslangic) return "Lisans tarihleri hatalı.";
            // Both range checks compare dates only, so the first and last days both count as
            // valid.
            if (simdi.Date < b.Baslangic.Date) return "Lisans " + b.Baslangic.ToString("dd/MM/yyyy") + " tarihinde başlıyor.";
            if (simdi.Date > b.Bitis.Date) return "Lisans süresi " + b.Bitis.ToString("dd/MM/yyyy") + " tarihinde doldu.";
            // One day of slack: with a stamp at 10:00, a clock set back up to 24 hours still
            // passes, and anything more fails.
            if (b.SonKullanim != System.DateTime.MinValue && simdi < b.SonKullanim.AddDays(-1))
                return "Bilgisayarın tarihi geri alınmış görünüyor. Tarih/saat ayarını düzeltin.";
            return "";
        }
    }
}
