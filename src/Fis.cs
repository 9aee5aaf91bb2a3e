/*
 * Data models for a point-of-sale: tables holding an open receipt, products, customers, receipt
 * lines, payments, and stored documents, cash moves, gift cards, cancellations and Z records.
 * Receipt is the core: its Entries list mixes product lines (K "I") and adjustment lines (K "A").
 * Calc walks them in order so that each general adjustment lands in the VAT bracket of the last
 * live product before it. Calc, RunAt and Entry.LineTotal all round through Fmt.R2, and the
 * derived members are JsonIgnore so only raw values are serialized.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace OblaLin
{
    // ============================ VERİ MODELLERİ ============================
    public class Masa
    {
        public int Id;
        public int Sira;
        public int? KX, KY;
        public Receipt Adisyon;
        public DateTime? Acilis;
        /// <summary>
        /// True whenever an adisyon exists with at least one entry of any kind, so a table whose
        /// lines are all cancelled (X) or are only adjustments still counts as occupied.
        /// </summary>
        public bool Dolu => Adisyon != null && Adisyon.Entries.Count > 0;
        public string Ad = "";
        public string Bolum = "";
        public string Kilit = "";
        public string Renk = "";
    }
    public class Product
    {
        public int Id;
        public int? Slot;                    // ekrandaki düğme
        public string Plu = "";
        public decimal? Stock;
        public string StokKodu = "";
        public string Name = "";
        public string Code = "";
        public string Unit = "ADET";
        public int Dept = 3;
        public decimal[] Prices = { 0, 0, 0 };
        public string Group = "";
        public string Color = "";
        public string Image = "";
    }
    public class Customer
    {
        public int Id;
        public string Code = "";
        public string Name = "";
        public string Phone = "";
        public string TaxNo = "";
        public string TaxOffice = "";
        public string Address = "";
        public string District = "";
        public string City = "";
        public string Email = "";
        public decimal Balance;
        public decimal Points;
    }
    public class Entry
    {
        /// <summary>
        /// Calc, RunAt and Receipt.Live read "I" as a product line and "A" as an adjustment line;
        /// an entry with any other value is skipped by all three.
        /// </summary>
        public string K = "I";               // I ürün | A indirim/artırım
        public int Pid;
        public string Plu = "", Name = "", Code = "", Unit = "ADET";
        public int Dept;
        public decimal Vat;                  // KDV yüzdesi
        public decimal Price;                // birim (KDV dahil)
        public decimal Qty;
        public bool X;                       // iptal
        public decimal Amt;                  // A satırı: negatif indirim / pozitif artırım
        public bool Sub;                     // A: true → son ürünün altına (alt indirim)
        public string Pl = "";               // plasiyer
        public string Lbl = "";              // etiket
        public string Not = "";
        /// <summary>
        /// Rounded to two places on every read, e.g. 0.335 KG at 12.50 gives 4.1875 and then 4.19;
        /// JsonIgnore keeps this derived value out of stored JSON.
        /// </summary>
        [JsonIgnore]
        public decimal LineTotal => Fmt.R2(Qty * Price);
    }
    public class Payment
    {
        public string Type = "NAKIT";
        public string Label = "NAKİT";
        public decimal Amount;
        public string Ref = "";
        public int Bank = -1;
    }
    public class CalcResult
    {
        public decimal Items;                // ara toplam
        public decimal Total;
        public decimal Vat;
        public decimal Paid;
        public decimal Remain;
        /// <summary>
        /// A SortedDictionary, so brackets always iterate in ascending rate order.
        /// </summary>
        public SortedDictionary<decimal, decimal> VatBy = new SortedDictionary<decimal, decimal>(); // KDV% → tutar
    }

    public class Receipt
    {
        public string Type = "FIS";          // FIS | IADE | ...
        public int? CustId;
        public int? MasaId;
        public bool OkcOpen;
        public bool Kapaniyor;
        public uint OkcZ;
        public uint OkcEru;
        public System.DateTime Ts = DateTime.Now;
        public List<Entry> Entries = new List<Entry>();
        public List<Payment> Payments = new List<Payment>();
        public string CustName = "";
        public string CustTaxNo = "";
        public string EbTip = "", EbAlias = "", EbVkn = "", EbNo = "", EbEttn = "";
        public string Pl = "";               // plasiyer kodu
        public string MasaAd = "";           // masa adı
        public string SiparisGarson = "";    // ilk sipariş garsonu
        public DateTime? IlkSiparis;
        public DateTime? SonSiparis;
        public string SonSiparisGarson = "";
        public string HesapYazdiran = "";
        public DateTime? MasaDegisim;
        public string MasaDegisimNot = "";
        public int Kisi = 0;                 // masadaki kişi sayısı
        public int SiparisAdet = 0;
        public string MasaNot = "";          // masa notu
        public DateTime? HesapYazdirma;      // hesabın yazdırıldığı zaman
        public string Cashier = "";          // oturumdaki kasiyer
        /// <summary>
        /// Same filter that Calc uses for product lines: type "I" and not cancelled.
        /// </summary>
        [JsonIgnore]
        public IEnumerable<Entry> Live => Entries.Where(e => e.K == "I" && !e.X);
        /// <summary>
        /// Calc does not apply Sign, so its totals stay positive for IADE as well.
        /// </summary>
        [JsonIgnore]
        public int Sign => Type == "IADE" ? -1 : 1;   // iade negatif toplam

        /// <summary>Toplam ve KDV dilimleri. Genel indirim/artırım son ürünün KDV dilimine eklenir,
        /// dilimler toplama oranlanarak KDV'ye ayrılır.</summary>
        public CalcResult Calc()
        {
            // items sums product lines only, total also adds every adjustment, and vatSum adds
            // only adjustments that were placed in a bracket; the ratio total/vatSum later scales
            // the brackets so together they match total.
            decimal items = 0, total = 0, vatSum = 0;
            var vatBy = new SortedDictionary<decimal, decimal>();  // KDV dilimi → ürünlerin ürettiği brüt
            var geçerli = default(Entry);   // son etkin ürün
            foreach (var e in Entries)
            {
                if (e.K == "I" && !e.X)
                {
                    var t = e.LineTotal;
                    items += t; total += t; vatSum += t;
                    // The first line at a given rate creates the bracket key.
                    vatBy[e.Vat] = (vatBy.ContainsKey(e.Vat) ? vatBy[e.Vat] : 0) + t;
                    geçerli = e;
                }
                else if (e.K == "A")
                {
                    total += e.Amt;
                    // Sub adjustments, and any adjustment before the first live product, add to
                    // total but to no bracket; they still reach the VAT through the k scaling
                    // below.
                    if (!e.Sub && geçerli != null)   // üst (genel) artırma/indirim → son ürünün KDV dilimine
                    {
                        // The indexer cannot miss, because this rate was added when geçerli was
                        // seen.
                        vatBy[geçerli.Vat] += e.Amt;
                        vatSum += e.Amt;
                    }
                }
            }
            var r = new CalcResult { Items = Fmt.R2(items), Total = Fmt.R2(total) };
            // Example: 100 at 20% and 50 at 10%, then a general -10 after the second line:
            // brackets {10:40, 20:100}, vatSum 140. A further sub -14 makes total 126, so k = 0.9
            // and the brackets become 36 and 90. With no bracketed amount, k is 0 and all VAT is
            // zero.
            decimal k = vatSum != 0 ? r.Total / vatSum : 0;
            decimal vatToplam = 0;
            foreach (var kv in vatBy)
            {
                decimal onarilan = kv.Value * k;
                // Takes the VAT out of a VAT-inclusive gross: 36 at 10% gives 36 - 36/1.1 = 3.27,
                // and 90 at 20% gives 15.
                decimal kdv = onarilan - onarilan / (1 + kv.Key / 100m);
                r.VatBy[kv.Key] = Fmt.R2(kdv);
                // The sum is built from unrounded bracket values, so r.Vat can differ by a cent
                // from the sum of the rounded r.VatBy entries.
                vatToplam += kdv;
            }
            r.Vat = Fmt.R2(vatToplam);
            // Sums every payment whatever its type; Remain goes negative when more was paid than
            // the total.
            r.Paid = Fmt.R2(Payments.Sum(p => p.Amount));
            r.Remain = Fmt.R2(r.Total - r.Paid);
            return r;
        }

        /// <summary>idx dahil o satıra kadar olan etkin kalemlerin ve indirim/artırımların toplamı.</summary>
        public decimal RunAt(int idx)
        {
            // Running balance up to and including idx. An idx past the end is capped, and a
            // negative idx gives 0. Adjustments count whatever their Sub flag, e.g. [item 100, A
            // -10, cancelled item 50] gives 90 at idx 2.
            decimal t = 0;
            for (int i = 0; i <= idx && i < Entries.Count; i++)
            {
                var e = Entries[i];
                if (e.K == "I" && !e.X) t += e.LineTotal;
                else if (e.K == "A") t += e.Amt;
            }
            return Fmt.R2(t);
        }
    }

    /// <summary>
    /// Type reads through Rc, but Sign is a separate field; nothing here keeps it in step with
    /// Rc.Sign.
    /// </summary>
    public class Doc      // kayıtlı fiş
    {
        public long Id;
        public string Kasa = "", Cashier = "";
        public int No;                       // (FIS)NO
        public DateTime Ts;
        public string Type => Rc.Type;
        public decimal Total, Vat, Change;
        public int Sign = 1;                 // 1 satış, -1 iade
        public int? Z;
        public string OkcNo = "";
        public bool Cancelled;
        public Receipt Rc = new Receipt();
    }

    public class CashMove
    {
        public long Id;
        public DateTime Ts;
        public string Type = "";
        public decimal Amount, Card;
        public string PayLabel = "";
        public string Note = "";
        public string Cashier = "";
        public int? Z;
    }

    public class Gift
    {
        public string Code = "";
        public decimal Amount, Balance;
        public DateTime Ts;
    }
    public class CancelRec   // iptal kaydı
    {
        public DateTime Ts;
        public decimal Total;
        public string Cashier = "", Note = "";
        public int? Z;
    }
    public class ZRec
    {
        public int No;
        public DateTime Ts;
        public string Text = "";
    }
}
