// UyumImza: imza denetimlerinin (çevrimiçi lisans, servis girişi, güncelleme) net48/Mono karşılığı.
// Mono'da ECDsa.Create() NotImplementedException, RSA anahtar alma PlatformNotSupportedException atar;
// P-256 ECDSA burada BouncyCastle ile yapılır. Çağıran satırlar yazıldığı gibi kalır.
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using System.Security.Cryptography;
using BcBigInteger = Org.BouncyCastle.Math.BigInteger;

namespace System.Security.Cryptography
{
    /// <summary>.NET 5+ imza biçimi: DER dizisi ya da sabit uzunlukta r‖s.</summary>
    internal enum DSASignatureFormat { IeeeP1363FixedFieldConcatenation, Rfc3279DerSequence }
}

namespace OblaLin
{
    /// <summary>
    /// Mono'nun ECDsa'sı çalışmadığı için OblaLin içindeki "ECDsa" bu sınıftır: aynı üyeler (Create,
    /// ImportFromPem, ExportSubjectPublicKeyInfoPem, SignData/VerifyData(…, DSASignatureFormat)),
    /// hesap BouncyCastle'da. Yalnız P-256 anahtar üretir; PEM'den her EC genel anahtarını alır.
    /// </summary>
    internal sealed class ECDsa : System.Security.Cryptography.ECDsa
    {
        private ECPublicKeyParameters? acik;
        private ECPrivateKeyParameters? gizli;

        private ECDsa() { KeySizeValue = 256; LegalKeySizesValue = new[] { new KeySizes(256, 256, 0) }; }

        /// <summary>
        /// The instance has no key until GenerateKey or ImportFromPem runs. Until then, signing and
        /// verifying throw CryptographicException.
        /// </summary>
        public static new ECDsa Create() => new();

        public static new ECDsa Create(ECCurve egri)
        {
            var e = new ECDsa();
            e.GenerateKey(egri);
            return e;
        }

        public override void GenerateKey(ECCurve egri)
        {
            // The curve is accepted either by its OID or by its friendly name. Both name P-256,
            // the same curve as SecP256r1 below.
            if (egri.Oid?.Value != "1.2.840.10045.3.1.7" && egri.Oid?.FriendlyName != "nistP256")
                throw new PlatformNotSupportedException("Yalnız P-256 anahtar üretilir.");
            var g = new ECKeyPairGenerator("ECDSA");
            g.Init(new ECKeyGenerationParameters(SecObjectIdentifiers.SecP256r1, new SecureRandom()));
            var cift = g.GenerateKeyPair();
            acik = (ECPublicKeyParameters)cift.Public;
            gizli = (ECPrivateKeyParameters)cift.Private;
        }

        /// <summary>"PUBLIC KEY" bloğundaki EC genel anahtarını alır; EC değilse CryptographicException.</summary>
        public void ImportFromPem(string pem)
        {
            acik = ImzaUyum.PemAnahtar(pem) as ECPublicKeyParameters
                   ?? throw new CryptographicException("PEM'deki anahtar EC anahtarı değil.");
            // Importing a public key drops any private key, so the object cannot sign with a key
            // that does not match its public half.
            gizli = null;
        }

        public string ExportSubjectPublicKeyInfoPem()
            => ImzaUyum.Pem(SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(Acik).GetDerEncoded());

        public byte[] SignData(byte[] veri, HashAlgorithmName ozet, DSASignatureFormat bicim)
        {
            if (gizli == null) throw new CryptographicException("İmzalamak için gizli anahtar yok.");
            // HMacDsaKCalculator derives k from the key and the hash, so the same key and data
            // always give the same signature. Its HMAC is always SHA-256, whatever ozet is.
            var s = new ECDsaSigner(new HMacDsaKCalculator(new Org.BouncyCastle.Crypto.Digests.Sha256Digest()));
            s.Init(true, gizli);
            var rs = s.GenerateSignature(ImzaUyum.Ozet(veri, ozet));
            // Passing N sizes the fixed form by the curve order. For P-256 that is 32 bytes of r
            // plus 32 of s, 64 in total; the DER form varies in length.
            return Kodlama(bicim).Encode(gizli.Parameters.N, rs[0], rs[1]);
        }

        /// <summary>Bozuk ya da başka biçimdeki imza false döner (atmaz).</summary>
        public bool VerifyData(byte[] veri, byte[] imza, HashAlgorithmName ozet, DSASignatureFormat bicim)
        {
            var a = Acik;
            BcBigInteger[] rs;
            // A signature that does not decode in the chosen format counts as invalid. In the
            // fixed form, the length must be twice the order size.
            try { rs = Kodlama(bicim).Decode(a.Parameters.N, imza); }
            catch (Exception) { return false; }
            var s = new ECDsaSigner();
            s.Init(false, a);
            return s.VerifySignature(ImzaUyum.Ozet(veri, ozet), rs[0], rs[1]);
        }

        public override byte[] SignHash(byte[] hash)
        {
            if (gizli == null) throw new CryptographicException("İmzalamak için gizli anahtar yok.");
            var s = new ECDsaSigner(new HMacDsaKCalculator(new Org.BouncyCastle.Crypto.Digests.Sha256Digest()));
            s.Init(true, gizli);
            var rs = s.GenerateSignature(hash);
            // The base ECDsa API expects the fixed r‖s form here, so DER is never produced.
            return PlainDsaEncoding.Instance.Encode(gizli.Parameters.N, rs[0], rs[1]);
        }

        public override bool VerifyHash(byte[] hash, byte[] signature)
        {
            var a = Acik;
            BcBigInteger[] rs;
            try { rs = PlainDsaEncoding.Instance.Decode(a.Parameters.N, signature); }
            catch (Exception) { return false; }
            var s = new ECDsaSigner();
            s.Init(false, a);
            return s.VerifySignature(hash, rs[0], rs[1]);
        }

        protected override byte[] HashData(byte[] data, int offset, int count, HashAlgorithmName hashAlgorithm)
        {
            // Only the count bytes starting at offset are hashed, not the whole array.
            var b = new byte[count];
            Buffer.BlockCopy(data, offset, b, 0, count);
            return ImzaUyum.Ozet(b, hashAlgorithm);
        }

        protected override byte[] HashData(Stream data, HashAlgorithmName hashAlgorithm)
        {
            using var h = HashAlgorithm.Create(hashAlgorithm.Name) ?? throw new CryptographicException("Desteklenmeyen özet: " + hashAlgorithm.Name);
            return h.ComputeHash(data);
        }

        /// <summary>
        /// Reading the key throws when no key has been generated or imported.
        /// </summary>
        private ECPublicKeyParameters Acik => acik ?? throw new CryptographicException("Anahtar yüklenmedi.");

        private static IDsaEncoding Kodlama(DSASignatureFormat b)
            => b == DSASignatureFormat.Rfc3279DerSequence ? StandardDsaEncoding.Instance : PlainDsaEncoding.Instance;
    }

    /// <summary>PEM/SPKI ve özet yardımcıları; RSA için .NET 5+/7+ üyeleri (Mono'da RSA'nın SPKI alıp vermesi çalışmaz).</summary>
    internal static class ImzaUyum
    {
        extension(RSA r)
        {
            /// <summary>"PUBLIC KEY" bloğundaki RSA genel anahtarını alır; RSA değilse CryptographicException.</summary>
            public void ImportFromPem(string pem)
            {
                var k = PemAnahtar(pem) as RsaKeyParameters
                        ?? throw new CryptographicException("PEM'deki anahtar RSA anahtarı değil.");
                // ToByteArrayUnsigned gives big-endian bytes with no leading sign byte, as
                // RSAParameters expects.
                r.ImportParameters(new RSAParameters { Modulus = k.Modulus.ToByteArrayUnsigned(), Exponent = k.Exponent.ToByteArrayUnsigned() });
            }

            public string ExportSubjectPublicKeyInfoPem()
            {
                var p = r.ExportParameters(false);
                // Sign 1 reads the bytes as a positive number. Without it, a modulus whose top bit
                // is set would turn negative.
                var k = new RsaKeyParameters(false, new BcBigInteger(1, p.Modulus), new BcBigInteger(1, p.Exponent));
                return Pem(SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(k).GetDerEncoded());
            }
        }

        internal static Org.BouncyCastle.Crypto.AsymmetricKeyParameter PemAnahtar(string pem)
        {
            const string bas = "-----BEGIN PUBLIC KEY-----", son = "-----END PUBLIC KEY-----";
            // A null pem is treated as empty and ends in the ArgumentException below.
            int i = (pem ?? "").IndexOf(bas, StringComparison.Ordinal);
            // END is searched for only after BEGIN, and only the first PUBLIC KEY block is read.
            int j = i < 0 ? -1 : pem!.IndexOf(son, i, StringComparison.Ordinal);
            if (j < 0) throw new ArgumentException("PEM içinde genel anahtar (PUBLIC KEY) bulunamadı.");
            // Convert.FromBase64String skips the line breaks between the markers.
            return PublicKeyFactory.CreateKey(Convert.FromBase64String(pem!.Substring(i + bas.Length, j - i - bas.Length)));
        }

        internal static string Pem(byte[] der)
        {
            string b = Convert.ToBase64String(der);
            var s = new System.Text.StringBuilder("-----BEGIN PUBLIC KEY-----\n");
            // Writes 64-character lines. A 91-byte P-256 key encodes to 124 characters, giving
            // lines of 64 and 60.
            for (int i = 0; i < b.Length; i += 64) s.Append(b, i, Math.Min(64, b.Length - i)).Append('\n');
            // The END line gets no trailing newline.
            return s.Append("-----END PUBLIC KEY-----").ToString();
        }

        internal static byte[] Ozet(byte[] veri, HashAlgorithmName ozet)
        {
            // HashAlgorithm.Create returns null for an unknown name, and that becomes a
            // CryptographicException.
            using var h = HashAlgorithm.Create(ozet.Name) ?? throw new CryptographicException("Desteklenmeyen özet: " + ozet.Name);
            return h.ComputeHash(veri);
        }
    }
}
