/*
 * Turns sales documents and cash-drawer records into fixed-width printable text. DocText builds a
 * single receipt: a header word-wrapped to 40 characters, document details, item and adjustment
 * lines, VAT totals, payments and change. Summarize folds a list of documents, cash moves and
 * cancel records into one Summary. SummaryText renders that Summary, and ZText puts a Z or X
 * header above the SummaryText output.
 */
using System.Linq;
using System.Text;

namespace OblaLin;

/// <summary>Belge yazdırma, X/Z ve günsonu raporları.</summary>
public static class Reports
{
    public static string DocText(Doc d, Ayarlar a)
    {
        var L = new List<string>();
        // Wraps whitespace-separated words into centred lines of at most 40 characters. A word
        // longer than 40 characters is cut to its first 40. Null or blank text adds no line.
        void Orta(string t)
        {
            var b="";
            foreach (var u in (t??"").Split(' ',StringSplitOptions.RemoveEmptyEntries))
            {
                if (b.Length>0 && b.Length+1+u.Length>40) { L.Add(Fmt.Center(b)); b=""; }
                b=b.Length==0?(u.Length>40?u.Substring(0,40):u):b+" "+u;
            }
            if (b.Length>0) L.Add(Fmt.Center(b));
        }
        // The header comes from the OkcBaslik lines only when the firm title is blank and such
        // lines exist. Otherwise the firm's address and tax fields are used.
        if (a.FirmVal("unvan").Trim()=="" && Ayarlar.OkcBaslik.Length>0)
            foreach (var s in Ayarlar.OkcBaslik) Orta(s);
        else
        {
            Orta(a.Unvan);
            Orta((a.FirmVal("adres")+" "+a.FirmVal("binaNo")).Trim());
            Orta(string.Join(" / ", new[]{a.FirmVal("ilce"),a.FirmVal("il")}.Where(x=>x.Length>0)));
            var vd=a.FirmVal("vergiDairesi").Trim();
            // Adds " VD" to the tax office unless it is empty or already ends with VD or V.D.
            // (case-insensitive), so "KADIKÖY" prints as "KADIKÖY VD".
            Orta(vd.Length==0||vd.ToUpperInvariant().EndsWith("VD")||vd.ToUpperInvariant().EndsWith("V.D.")?vd:vd+" VD");
            Orta(a.FirmVal("vergiNo"));
            if (a.FirmVal("tel").Trim().Length>0) Orta("TEL: "+a.FirmVal("tel"));
        }
        // If every header field was empty, a blank line is added so the separator never starts the
        // text.
        if (L.Count==0) L.Add("");
        L.Add(Fmt.Line);
        L.Add("TARİH: "+Fmt.D(d.Ts)+"   SAAT: "+Fmt.T(d.Ts));
        L.Add(Defs.DocName(d.Type)+" NO: "+Fmt.No6(d.No)+"   KASA: "+d.Kasa);
        if (!string.IsNullOrEmpty(d.OkcNo)) L.Add("ÖKC FİŞ NO: "+d.OkcNo);
        L.Add("KASİYER: "+d.Cashier);
        if (!string.IsNullOrEmpty(d.Rc.EbNo))
        {
            L.Add((d.Rc.EbTip=="EFATURA"?"E-FATURA NO: ":"E-ARŞİV NO: ")+d.Rc.EbNo);
            if (!string.IsNullOrEmpty(d.Rc.EbEttn)) L.Add("ETTN: "+d.Rc.EbEttn);
        }
        if (!string.IsNullOrEmpty(d.Rc.CustName)) L.Add("CARİ: "+d.Rc.CustName);
        if (!string.IsNullOrEmpty(d.Rc.CustTaxNo)) L.Add("VKN/TCKN: "+d.Rc.CustTaxNo);
        if (!string.IsNullOrEmpty(d.Rc.Pl)) L.Add("PLASİYER: "+d.Rc.Pl);
        if (d.Cancelled) L.Add(Fmt.Center("*** İPTAL EDİLMİŞ BELGE ***"));
        L.Add(Fmt.Line);
        // Running subtotal shown by "S" entries. It counts only printed items and "A" adjustments.
        // The final totals below come from Calc, not from this value.
        decimal run=0;
        foreach (var r in d.Rc.Entries)
        {
            if (r.K=="I")
            {
                // Items flagged X are skipped entirely: they are neither printed nor added to the
                // running subtotal.
                if (r.X) continue;
                run+=r.LineTotal;
                var left=(r.Unit=="KG"?Fmt.F3(r.Qty)+" KG":Fmt.Q(r.Qty)+" AD")+"X"+Fmt.F2(r.Price)+" %"+Fmt.Q(r.Vat);
                // The 24-character left part plus the 16-character code fill the 40-character
                // width.
                L.Add(Fmt.Pad(left,24)+Fmt.Pad(r.Code,16,true));
                L.Add(Fmt.LR(r.Name,Fmt.F2(r.LineTotal)));
            }
            else if (r.K=="S") L.Add(Fmt.LR("ARA TOPLAM",Fmt.F2(run)));
            else if (r.K=="A") { run+=r.Amt; L.Add(Fmt.LR(r.Lbl,Fmt.F2(r.Amt))); }
        }
        var c=d.Rc.Calc();
        L.Add(Fmt.Line);
        foreach (var kv in c.VatBy) L.Add(Fmt.LR("KDV %"+Fmt.Q(kv.Key),Fmt.F2(kv.Value)));
        L.Add(Fmt.LR("TOPKDV",Fmt.F2(c.Vat)));
        L.Add(Fmt.LR("TOPLAM",Fmt.F2(c.Total)));
        foreach (var p in d.Rc.Payments) L.Add(Fmt.LR(p.Label,Fmt.F2(p.Amount)));
        // Change is printed only when it is positive.
        if (d.Change>0) L.Add(Fmt.LR("PARA ÜSTÜ",Fmt.F2(d.Change)));
        L.Add(Fmt.Line);
        if (d.Type=="IADE") L.Add(Fmt.Center("İADE BELGESİDİR"));
        L.Add(Fmt.Center("TEŞEKKÜR EDERİZ"));
        return string.Join("\n",L);
    }

    public class Summary
    {
        public int DocCount, Cancels;
        public decimal Sales, Returns, Disc, Inc, Vat, CashNet, Drawer, CancelTotal;
        public Dictionary<string,int> Cnt=new();
        public SortedDictionary<decimal,decimal> VatBy=new();
        public Dictionary<string,decimal> Pay=new();
        public Dictionary<string,decimal> Moves=new();
    }
    /// <summary>
    /// Document amounts are signed by d.Sign, except Sales and Returns, which are split by sign
    /// instead.
    /// </summary>
    public static Summary Summarize(List<Doc> docs, List<CashMove> moves, List<CancelRec> cancels)
    {
        var s=new Summary{DocCount=docs.Count,Cancels=cancels.Count,CancelTotal=Fmt.R2(cancels.Sum(c=>c.Total))};
        foreach (var d in docs)
        {
            s.Cnt[d.Type]=s.Cnt.TryGetValue(d.Type,out var n)?n+1:1;
            if (d.Sign>0) s.Sales+=d.Total; else s.Returns+=d.Total;
            foreach (var r in d.Rc.Entries)
                if (r.K=="A") { if (r.Amt<0) s.Disc+=d.Sign*r.Amt; else s.Inc+=d.Sign*r.Amt; }
            var c=d.Rc.Calc();
            foreach (var kv in c.VatBy) s.VatBy[kv.Key]=(s.VatBy.TryGetValue(kv.Key,out var v)?v:0m)+d.Sign*kv.Value;
            s.Vat+=d.Sign*c.Vat;
            var nakitPay=d.Rc.Payments.Where(p=>p.Type=="NAKIT").Sum(p=>p.Amount);
            foreach (var p in d.Rc.Payments)
            {
                var amt=p.Amount;
                if (p.Type=="NAKIT")
                {
                    // Change is taken out of the cash payments in proportion to their size. With
                    // cash payments of 60 and 40 and change of 10, they count as 54 and 36.
                    amt=p.Amount-(nakitPay!=0?d.Change*p.Amount/nakitPay:0);
                    s.CashNet+=d.Sign*amt;
                }
                s.Pay[p.Label]=(s.Pay.TryGetValue(p.Label,out var pv)?pv:0m)+d.Sign*amt;
            }
        }
        foreach (var mv in moves)
        {
            // Moves of type ÇEKMECE are ignored completely: they affect neither the move totals,
            // the drawer nor the payments.
            if (mv.Type=="ÇEKMECE") continue;
            s.Moves[mv.Type]=(s.Moves.TryGetValue(mv.Type,out var v)?v:0m)+mv.Amount+mv.Card;
            s.Drawer+=mv.Amount;
            // The card part of a move is added to the payment total under its PayLabel. Only the
            // cash Amount goes to the drawer.
            if (mv.Card!=0 && !string.IsNullOrEmpty(mv.PayLabel))
                s.Pay[mv.PayLabel]=(s.Pay.TryGetValue(mv.PayLabel,out var pv)?pv:0m)+mv.Card;
        }
        // The drawer cash is the net cash from sales plus the cash moves.
        s.Drawer=Fmt.R2(s.Drawer+s.CashNet);
        return s;
    }
    public static string SummaryText(Summary s)
    {
        var o=new StringBuilder();
        void L(string l,string r) { o.AppendLine(Fmt.LR(l,r)); }
        L("BELGE SAYISI", s.DocCount.ToString());
        foreach (var kv in s.Cnt) L("  "+Defs.DocName(kv.Key), kv.Value.ToString());
        L("SATIŞ TOPLAMI", Fmt.F2(s.Sales));
        L("İADE TOPLAMI", Fmt.F2(-s.Returns));
        L("NET SATIŞ", Fmt.F2(s.Sales-s.Returns));
        L("İNDİRİMLER", Fmt.F2(s.Disc));
        L("ARTTIRIMLAR", Fmt.F2(s.Inc));
        L($"İPTAL FİŞ ({s.Cancels})", Fmt.F2(s.CancelTotal));
        o.AppendLine(Fmt.Line);
        o.AppendLine("KDV DAĞILIMI");
        // Rates print in ascending order because VatBy is a SortedDictionary.
        foreach (var kv in s.VatBy) L("  KDV %"+Fmt.Q(kv.Key), Fmt.F2(kv.Value));
        L("  TOPKDV", Fmt.F2(s.Vat));
        o.AppendLine(Fmt.Line);
        o.AppendLine("ÖDEMELER");
        foreach (var kv in s.Pay) L("  "+kv.Key, Fmt.F2(kv.Value));
        // The cash-movement section appears only when at least one move was counted.
        if (s.Moves.Count>0)
        {
            o.AppendLine(Fmt.Line);
            o.AppendLine("KASA HAREKETLERİ");
            foreach (var kv in s.Moves) L("  "+kv.Key, Fmt.F2(kv.Value));
        }
        o.AppendLine(Fmt.Line);
        L("KASADAKİ NAKİT", Fmt.F2(s.Drawer));
        // TrimEnd drops the final line break so ZText can append the text directly.
        return o.ToString().TrimEnd();
    }

    /// <summary>Z veya X raporu. close=false → X (kapatmadan ara rapor).</summary>
    public static string ZText(Ayarlar a, string kasa, bool close, int zno, List<Doc> docs, List<CashMove> moves, List<CancelRec> cancels)
    {
        var s=Summarize(docs,moves,cancels); var now=DateTime.Now;
        // The first and last documents follow the order of the list; it is not sorted here.
        var first=docs.FirstOrDefault(); var last=docs.LastOrDefault();
        var o=new StringBuilder();
        o.AppendLine(Fmt.Center(a.Unvan));
        o.AppendLine(close?"Z RAPORU   NO: "+zno:"X RAPORU (BİLGİ AMAÇLI)");
        o.AppendLine($"KASA: {kasa}   {Fmt.D(now)} {Fmt.T(now)}");
        // last cannot be null here, because a non-null first means the list is not empty.
        o.AppendLine(first!=null?"İLK BELGE: "+Fmt.No6(first.No)+"  SON: "+Fmt.No6(last!.No):"BELGE YOK");
        o.AppendLine(Fmt.Line);
        o.Append(SummaryText(s));
        return o.ToString();
    }

}
