// Stand-in for İnPOS's external report-printer library (namespace InposExt.Printers.ReportPrinter), used by the
// till's cash-up screen (src/PosView.RaporSiparis.cs HesapAlimAc) to print a non-fiscal endorsement on the register and keep
// the library's persistent authorisation data. The real library drives the register's printer; this one keeps
// what was printed and the persistent data in memory. Only the members the till calls are here.
using System;
using System.Collections.Generic;
using InposExt.Printers.ReportPrinter.Parameters;

namespace InposExt.Printers.ReportPrinter
{
    /// <summary>Yazıcının kalıcı yetki verisi (her basımda bir ilerleyen sayaç ve damga).</summary>
    public class AuthInfo
    {
        private readonly string veri;
        public AuthInfo(object persistentData) { veri = Convert.ToString(persistentData) ?? ""; }
        public AuthInfo copy() => new AuthInfo(veri);
        public override string ToString() => veri;
    }

    /// <summary>Basılmış belge: satırları ve kütüphanenin sakladığı kalıcı veri.</summary>
    public class Printed
    {
        public readonly IReadOnlyList<string> Lines;
        private readonly string kalici;
        internal Printed(List<string> lines, string kalici) { Lines = lines.AsReadOnly(); this.kalici = kalici; }
        public object getPersistentData() => kalici;
    }

    /// <summary>Mali olmayan yazıcı: verilen yazarkasanın kâğıdına ciro/açıklama satırı basar.</summary>
    public class NonFiscalPrinter
    {
        private static int sayac;
        private readonly object yazarkasa;
        private readonly List<string> satirlar = new List<string>();
        private Printed son;

        public NonFiscalPrinter(object printer) { yazarkasa = printer ?? throw new ArgumentNullException(nameof(printer)); }

        public void Endorsement(Endorsement e)
        {
            if (e == null) throw new ArgumentNullException(nameof(e));
            satirlar.Add(e.Text);
            son = new Printed(new List<string>(satirlar), (++sayac).ToString("D6") + "|" + DateTime.Now.ToString("yyyyMMddHHmmss"));
        }

        /// <summary>Son basımın sonucu; henüz basım yoksa boş belge.</summary>
        public Printed GetPrinted() => son ?? new Printed(new List<string>(), "");
    }
}

namespace InposExt.Printers.ReportPrinter.Parameters
{
    public class Endorsement
    {
        public readonly string Text;
        public Endorsement(string text) { Text = text ?? ""; }
    }
}
