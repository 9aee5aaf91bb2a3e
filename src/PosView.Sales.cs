/*
 * Runs the payment and receipt-closing flow of the sales screen. Pay checks every precondition and
 * decides the amount, then either adds a payment or calls TryClose. TryClose sends fiscal
 * documents to the register on a background task, and AfterClose then FinishDoc save the document
 * and reset the screen. For invoices, EBelgeTuruHazir fixes the e-Fatura or e-Arşiv type before
 * the first payment. TryClose reserves a number, and FinishDoc queues the invoice for background
 * sending. The cur.Kapaniyor flag, saved before closing, lets YarimFisSor and YarimFisCevap
 * resolve a close that was cut off by a crash.
 */
using OblaLin.Okc;
using System.IO.Ports;
using System.Text;
using System.Text.RegularExpressions;

namespace OblaLin;

public partial class PosView
{
    /// <summary>Fiş limiti aşıldı mı? Faturalı satışta sınır yoktur.</summary>
    void FisLimitiSor()
    {
        // A null cur is treated as a zero total, so the log line and the sheet can still be built.
        decimal tutar = cur?.Calc().Total ?? 0;
        Log.Write($"FİŞ LİMİTİ: {tutar:N2} TL'lik belge fiş olarak kesilmek istendi (limit {A.FisLimit:N2}), engellendi");
        // There is one question with two choices: switch the document to FATURA, or do nothing so
        // the cashier can remove items and lower the total.
        var ch = new List<(string k, List<Choice> c)> { (
            $"Belge tutarı {T.Money(tutar)} · fiş limiti {T.Money(A.FisLimit)}. Bu tutarda fiş kesilemez. Faturalı satışa geçilsin mi?",
            new() { new Choice("Faturalı Satışa Geç", () => SetDocType("FATURA"), "müşteri seçilip fatura kesilir", 0) { Kind = BK.Primary }, new Choice("Vazgeç", () => { }, "ürün çıkarıp tutarı limitin altına indirin", 0) { Kind = BK.Secondary } }) };
        ShowSheet(new ChoiceSheet("Fiş Limiti Aşıldı", ch, 230, 78, false));
    }

    /// <summary>Faturalı satışa geçmek için önce ayarlarda eksik olanları listeler.</summary>
    string[] FaturaEksikleri()
    {
        // Each entry is a human-readable line that is shown to the cashier; an empty array means
        // invoicing may proceed.
        var e = new List<string>();
        // A non-empty result means a licence problem. The "e-Belge lisansı" prefix added here is
        // exactly what FaturaLisansMesaji looks for, so the two texts must stay in step.
        string lis = CevrimiciLisans.EbelgeIzin(A.XV("ebLisans"));
        if (lis.Length > 0) e.Add("e-Belge lisansı: " + lis);
        string integ = A.XV("integrator");
        // An empty value and the literal "YOK" both count as no integrator chosen.
        if (integ == "" || integ == "YOK") e.Add("Entegratör seçilmemiş");
        // Connection details are checked only when credentials exist and the integrator matches
        // that one specific value; a missing credential alone is reported first.
        if (string.IsNullOrWhiteSpace(A.XV("entKullanici")) || string.IsNullOrWhiteSpace(A.XV("entParola")))
            e.Add("Entegratör kullanıcı adı / parolası girilmemiş");
        else if (A.XV("integrator") == "Hızlı Bilişim")
            e.AddRange(EBelge.BaglantiEksikleri(A));
        if (string.IsNullOrWhiteSpace(A.FirmVal("unvan")) || string.IsNullOrWhiteSpace(A.FirmVal("vergiNo")))
            e.Add("Firma ünvanı / vergi no girilmemiş");
        if (string.IsNullOrWhiteSpace(A.FirmVal("faturaSeri")) || string.IsNullOrWhiteSpace(A.FirmVal("arsivSeri")))
            e.Add("e-Fatura / e-Arşiv seri tanımı yapılmamış");
        return e.ToArray();
    }

    static string FaturaLisansMesaji(string[] eksik)
    {
        // Detection relies on the prefix written in FaturaEksikleri, so changing that text
        // silently switches the header shown.
        bool lisansEksik = eksik.Any(x => x.StartsWith("e-Belge lisansı"));
        return lisansEksik
            ? "Faturalı satış için lisansınız bulunmamaktadır.\n" + string.Join("\n", eksik)
            : "Faturalı satış için eksik ayar var (Ayarlar > e-Belge):\n" + string.Join("\n", eksik);
    }

    void Pay(string type, string label, decimal? amount = null, int bank = -1, string refCode = "", bool noChange = false, bool atla = false)
    {
        // The checks below run in order, and each one that fails returns without adding a payment;
        // later checks assume the earlier ones passed.
        IstegiBirak();
        if (SiparisEngel()) return;
        if (SalesLocked) { LockToast(); return; }
        // The typed buffer is cleared as well, so an amount typed for an empty cart does not carry
        // over to the next sale.
        if (cur == null || !cur.Live.Any()) { buf = ""; Toast("Sepette ürün yok.", BK.Warning); RenderDisp(); return; }
        var c = cur.Calc();
        // When the receipt is already fully paid, pressing a payment key again finishes the sale
        // instead of adding an extra payment.
        if (c.Remain <= 0 && cur.Payments.Count > 0) { TryClose(); return; }
        if (c.Total <= 0 && A.O("noZeroDoc") && cur.Type != "IADE")
            { Toast("Sıfır tutarlı belge kapatılamaz.", BK.Warning); return; }
        // The buffer is cleared before the limit sheet opens, so a typed amount is not reused
        // after switching to an invoice.
        if (FisLimitiAsildi()) { buf = ""; RenderDisp(); FisLimitiSor(); return; }
        // e-Belge ayarları tamamlanmadan faturalı satış yapılmaz
        if (cur.Type == "FATURA" && !TestMode)
        {
            // Only live invoices are blocked by missing settings; TestMode skips this check.
            var eksik = FaturaEksikleri();
            if (eksik != null && eksik.Length > 0)
            {
                Toast(FaturaLisansMesaji(eksik), BK.Danger, 0);
                return;
            }
        }

        // e-Fatura / e-Arşiv seçimi müşterinin e-Fatura mükellefiyetine göre otomatik yapılır.
        if (cur.Type == "FATURA")
        {
            // A non-null result is a product name that stops invoicing, and it is put into the
            // error message.
            string? urun = Kdv0Urun();
            if (urun != null) { buf = ""; Toast(Kdv0Mesaj(urun), BK.Danger, 0); RenderDisp(); return; }
        }
        // Leaves the payment and opens the invoice customer screen; the cashier then presses the
        // payment key again.
        if (cur.Type == "FATURA" && !cur.CustId.HasValue)
        {
            Toast("Fatura için müşteri bilgilerini girin.", BK.Warning);
            FaturaMusterisi();
            return;
        }
        // Fatura: alıcı bilgileri tam mı? Eksikse müşteri kartına düşürülür.
        if (cur.Type == "FATURA" && !TestMode && EBelge.Aktif(A) && cur.Payments.Count == 0 && !EBelgeTuruHazir()) return;
        // Requiring a customer for returns depends on the returnCust option.
        if (cur.Type == "IADE" && A.O("returnCust") && !cur.CustId.HasValue)
        {
            Toast("İade için müşteri seçin.", BK.Warning);
            ChooseCustomer(null);
            return;
        }

        // The amount is chosen in priority order: the explicit argument, then the typed buffer,
        // then the full remaining balance.
        decimal a;
        if (amount != null) a = amount.Value;
        else if (buf.Length > 0)
        {
            // TakeBuf consumes the typed text; if it is not a valid number the payment is
            // abandoned and only the display is refreshed.
            if (!Fmt.TryNum(TakeBuf(), out a)) { RenderDisp(); return; }
            RenderDisp();
        }
        else a = c.Remain;

        if (a <= 0) { return; }
        // Only cash without noChange may exceed the balance. For example, with 40 remaining, a
        // card entry of 50 becomes 40, while cash of 50 stays 50 and TryClose later reports 10
        // change.
        if (type != "NAKIT" || noChange) { if (a > c.Remain) a = c.Remain; }
        a = Fmt.R2(a);

        if (A.O("payConfirm") && !atla)
        {
            // The confirmation key joins type and bank index, for example "pay:BANK2" or
            // "pay:NAKIT-1". The button passed is the cash button, the bank button, or null for
            // other types.
            Arm("pay:" + type + bank, label + ": " + T.Money(a) + " ödeme", () => AddPayment(type, a, bank, label, refCode), type == "NAKIT" ? btnCash : (bank >= 0 ? btnBank[bank] : null));
            return;
        }
        // This path is reached when confirmation is off or when atla asks to skip it.
        AddPayment(type, a, bank, label, refCode);
    }

    /// <summary>Satış fatura olarak kaydedilecekse müşterinin e-Fatura mükellefiyeti öğrenilir, belgenin çeşidi (e-Fatura/e-Arşiv) ona göre kabul edilir.</summary>
    bool EBelgeTuruHazir()
    {
        // Pay reaches this method only after it has checked CustId, so c is expected to be
        // non-null here.
        var c = cur!.CustId.HasValue ? Repo.GetCustomer(cur.CustId.Value) : null;

        // Alıcı bilgileri tam mı? Eksikse fatura kesilmez; müşteri kartı düzenleme ekranı açılır.
        var eksik = EBelge.AliciEksikleri(c);
        // The callback clears EbTip after the card is edited, so the next payment attempt runs the
        // check and lookup again instead of using the cache.
        if (eksik.Count > 0)
        {
            Toast("Fatura için müşteri bilgileri eksik: " + string.Join(", ", eksik) + ".\nMüşteri kartını düzenleyin.", BK.Danger, 0);
            if (c != null) EditCustomer(c, () => { if (cur != null) { cur.EbTip = ""; SaveCur(); } });
            return false;
        }

        // Önbellek: aynı vergi no önceden öğrenildiyse ağa gidilmez
        if (cur.EbTip.Length > 0 && cur.EbVkn == EBelge.Rakam(c!.TaxNo)) return true;

        (bool? mu, string etiket) yerel = EBelge.MukellefYerel(c!.TaxNo);
        // A non-null local answer is accepted at once so the cashier does not wait on the network;
        // a live check then follows in the background.
        if (yerel.mu != null)
        {
            cur.EbTip = yerel.mu == true ? "EFATURA" : "EARSIV";
            cur.EbAlias = yerel.etiket;
            cur.CustTaxNo = c!.TaxNo;
            cur.EbVkn = EBelge.Rakam(c!.TaxNo);
            SaveCur();
            if (EBelge.KontorBitti) KontorBittiUyar();
            else Toast(yerel.mu == true ? "Müşteri e-Fatura mükellefi: e-Fatura kesilecek." : "Müşteri e-Fatura mükellefi değil: e-Arşiv fatura kesilecek.", BK.Info);

            // Geri planda güncel sorgu: mükellefiyet bilgisi zaman içinde değişebilir.
            // Gerekirse en fazla bu güncel sorgu sonucunda belgenin türü düzeltilir.
            Receipt belge = cur;
            // The receipt, settings and tax values are copied into locals, so the background task
            // compares against the state from this moment rather than fields that may have
            // changed.
            Ayarlar ayar = A;
            string vkn = cur.EbVkn;
            string vergiNo = c.TaxNo;
            Task.Run(() =>
            {
                (bool? mu, string etiket, string hata) sorgu;
                // The live query gets 8 as its last argument. An exception is only logged, and the
                // locally decided type stays.
                try { sorgu = EBelge.MukellefCanli(ayar, vergiNo, 8); }
                catch (Exception ex) { Log.Write("e-Fatura canlı sorgusu: " + ex.Message); return; }
                // When the live query gives no answer, nothing is changed.
                if (sorgu.mu == null) return;
                UI(() =>
                {
                    // Kasiyer bu arada başka bir belgeye geçtiyse ya da belge numara aldıysa dokunulmaz.
                    if (!ReferenceEquals(cur, belge) || cur.EbVkn != vkn || cur.EbNo.Length > 0 || closing) return;
                    string yeniTip = sorgu.mu == true ? "EFATURA" : "EARSIV";
                    // When the live result matches what is already stored, nothing is saved and no
                    // notice is shown.
                    if (yeniTip == cur.EbTip && sorgu.etiket == cur.EbAlias) return;
                    cur.EbTip = yeniTip;
                    cur.EbAlias = sorgu.etiket;
                    SaveCur();
                    Toast("Güncel sorguya göre düzeltildi: " + (sorgu.mu == true ? "müşteri e-Fatura mükellefi, e-Fatura kesilecek." : "müşteri e-Fatura mükellefi değil, e-Arşiv fatura kesilecek."), BK.Warning, 6000);
                });
            });
            RenderDisp();
            return true;
        }

        // Without a local answer the lookup is synchronous. The display is set and refreshed
        // first, because the UI thread blocks during the call.
        SetDisp("e-Fatura sorgusu", "Lütfen bekleyin", "…");
        Refresh();
        UseWaitCursor = true;
        (bool? mu, string etiket, string kod) sorguilk;
        // The blocking query gets 6 as its last argument. The finally block restores the cursor
        // even if the call throws.
        try { sorguilk = EBelge.MukellefMi(A, c!.TaxNo, 6); }
        finally { UseWaitCursor = false; }

        // With no answer the type stays unset, so the payment is refused until the cashier tries
        // again.
        if (sorguilk.mu == null)
        {
            Toast("Müşterinin e-Fatura mükellefi olup olmadığı öğrenilemedi: " + sorguilk.kod + "\nİnternet bağlantısını kontrol edip ödemeyi tekrar seçin.", BK.Danger, 0);
            RenderDisp();
            return false;
        }
        cur.EbTip = sorguilk.mu == true ? "EFATURA" : "EARSIV";
        cur.EbAlias = sorguilk.etiket;
        cur.CustTaxNo = c!.TaxNo;
        cur.EbVkn = EBelge.Rakam(c!.TaxNo);
        SaveCur();
        if (EBelge.KontorBitti) KontorBittiUyar();
        else Toast(sorguilk.mu == true ? "Müşteri e-Fatura mükellefi: e-Fatura kesilecek." : "Müşteri e-Fatura mükellefi değil: e-Arşiv fatura kesilecek.", BK.Info);
        RenderDisp();
        return true;
    }

    void TryClose()
    {
        // A second close request while the register is still working is ignored; the flag is
        // cleared again in the completion callback or when number reservation fails.
        if (closing) return;   // ÖKC kapanırken tekrar denemeye izin verme
        var r = cur!.Calc();
        // Change is paid minus total, floored at zero. For example, 100 paid on a total of 87.40
        // shows 12.60 before the register is contacted.
        decimal ustu = Fmt.R2(Math.Max(0, r.Paid - r.Total));
        if (ustu > 0) ParaUstuAc(r.Total, r.Paid, ustu);

        // Mali olmayan belgeler yazarkasaya gitmeden doğrudan kapanır.
        if (!OkcFactory.IsFiscal(cur!.Type)) { FinishDoc(""); return; }

        // TestMode closes the receipt synchronously on the UI thread, without the crash-recovery
        // flag or number reservation.
        SetDisp("Yazarkasaya gönderiliyor", "Lütfen bekleyin", "…");
        if (TestMode) { AfterClose(okc.CloseReceipt()); return; }

        closing = true;
        UseWaitCursor = true;
        // The captured device is used throughout the task, so it stays the same even if the okc
        // field is replaced during the close.
        IOkcDevice okcRef = okc;        // arka plan işi kendi referansıyla çalışır

        // e-Belge açıksa fatura numarası entegratörden alınır ve yazarkasaya iletilir.
        string ebNo = "";
        if (cur!.Type == "FATURA" && EBelge.Aktif(A) && cur.EbTip.Length > 0)
        {
            // The argument tells the integrator whether an e-Fatura or an e-Arşiv number is
            // needed. A failure clears the busy state and leaves the receipt open with its
            // payments.
            try { ebNo = EBelge.NumaraAl(A, cur.EbTip == "EFATURA"); }
            catch (Exception ex)
            {
                closing = false; UseWaitCursor = false;
                Toast("Fatura numarası alınamadı: " + ex.Message, BK.Danger, 0);
                RenderCart(); return;
            }
            cur.EbNo = ebNo;
            cur.EbEttn = Guid.NewGuid().ToString().ToUpperInvariant();     // ETTN fiş kapanmadan önce bilinmeli
            // The number and ETTN are saved before printing, so a retry or a crash recovery sees
            // the same reserved number.
            SaveCur();                                       // fiş yarım kalsa da aynı numara
            if (okcRef is IOkcFatura fat)
            {
                fat.PendingInvoiceNo = ebNo;
                fat.InvoiceType = cur.EbTip == "EFATURA" ? "2" : "3"; // 2=e-Fatura, 3=e-Arşiv
            }
        }
        // Aksi halde fatura numarası seri önekinden, yıldan ve kasanın sıradaki belge numarasından üretilir.
        else if (okcRef is IOkcFatura fat2 && cur.Type == "FATURA")
        {
            // Types "1" and "2" use the invoice series and any other type uses the archive series.
            // For example, "XY" becomes "XYA", and a next document number of 42 gives "XYA", then
            // the four-digit current year, then "000000042", which is 16 characters.
            string seriOn = Fmt.Up((cfg.InvoiceType is "1" or "2"
                ? A.FirmVal("faturaSeri") : A.FirmVal("arsivSeri")).Trim());
            if (seriOn.Length == 0) seriOn = "PSM";
            if (seriOn.Length > 3) seriOn = seriOn[..3];
            // The sequence is the last saved document number for this register plus one, starting
            // from 1 when none exists.
            int sira = (Repo.LastDoc(Kasa)?.No ?? 0) + 1;
            fat2.PendingInvoiceNo = seriOn.PadRight(3, 'A') + DateTime.Now.Year
                + sira.ToString("D9");
        }

        // Kurtarma günlüğü: fiş kapanmadan önce not düşülür. Uygulama bu iki satır arasında
        // çökerse sonraki açılışta yarım kalan fiş bulunur ve kasiyere sorulur.
        cur.Kapaniyor = true;
        // Saving here, before the background close starts, is what lets YarimFisSor find an
        // interrupted receipt on the next start.
        SaveCur();

        Task.Run(() =>
        {
            OkcResult rr;
            // Exceptions from the device are turned into a failed result, so the UI callback
            // always runs and clears the closing state.
            try { rr = okcRef.CloseReceipt(); } catch (Exception ex) { rr = OkcResult.Fail(ex.Message); }
            // After a close that used an e-document number, this device type is given
            // cfg.InvoiceType again.
            if (okcRef is InposOkc inpos && !string.IsNullOrEmpty(ebNo)) inpos.InvoiceType = cfg.InvoiceType;

            // Fiş tutmadıysa verilen fatura numarası geri alınır
            if (!rr.Ok && ebNo.Length > 0) EBelge.NumaraBirak(ebNo);

            // The UI callback runs after the reserved number has been released, and it undoes the
            // stored number on the receipt as well.
            UI(() =>
            {
                // The recovery flag is cleared first, since the outcome is now known whether the
                // close succeeded or failed.
                if (cur is not null) cur.Kapaniyor = false;
                if (!rr.Ok && ebNo.Length > 0 && cur is not null) { cur.EbNo = ""; cur.EbEttn = ""; SaveCur(); }
                closing = false; UseWaitCursor = false;
                // AfterClose is guarded so that an exception in saving or rendering still lets the
                // queued scans below be handled.
                try { AfterClose(rr); }
                catch (Exception e) { Log.Write("HATA: " + e.ToString()); Toast(e.Message, BK.Danger, 8000); }
                // Scans made during printing are handled last, after FinishDoc has cleared cur on
                // success.
                BekleyenleriIsle(rr.Ok);
            });
        });
    }

    internal void YarimFisSor()
    {
        // This runs only when the saved receipt still carries the Kapaniyor flag, meaning the app
        // stopped while the close was in progress.
        var rc = cur;
        if (rc is null || !rc.Kapaniyor) return;
        var cz = rc.Calc();
        // The payments are listed as "label amount" joined by " + ", to help the cashier match the
        // last printed slip.
        string odemeler = string.Join(" + ", rc.Payments.Select(p => p.Label + " " + T.Money(p.Amount)));
        ShowSheet(new IkiSecimSheet("Önceki Fiş Yarım Kaldı",
            "Program kapanmadan önce " + T.Money(cz.Total) + " tutarındaki belge yazarkasaya gönderilmişti.\nYazarkasa bu fişi yazdırdı mı?",
            "Emin değilseniz yazarkasadan çıkan son fişe bakın: tutar " + T.Money(cz.Total)
                + (odemeler.Length > 0 ? " · " + odemeler : "") + " · saat " + rc.Ts.ToString("HH:mm") + " sonrası.",
            "Evet, Fiş Çıktı", "satış kaydedilir, yeniden ödeme alınmaz",
            "Hayır, Çıkmadı", "belge sepette kalır, ödeme yeniden alınır",
            () => YarimFisCevap(true),
            () => YarimFisCevap(false)));
    }

    /// <summary>
    /// Both answers clear the recovery flag, so the question is not asked again.
    /// </summary>
    internal void YarimFisCevap(bool fisCikti)
    {
        if (cur is null) return;
        cur.Kapaniyor = false;
        if (fisCikti)
        {
            // Kasiyer fişin çıktığını söyledi: belge tamamlanır, müşteri ikinci fiş almaz.
            Log.Write("YARIM FİŞ: kasiyer «fiş çıktı» dedi; satış kaydedildi (" + T.Money(cur.Calc().Total) + ").");
            // With "printed", the sale is recorded without a register receipt number and the
            // register is not asked to print again.
            cur.OkcOpen = false;
            FinishDoc("");
            Toast("Satış kaydedildi. Yazarkasadan yeni fiş çıkmayacak.", BK.Success, 5000);
            return;
        }
        // "Fiş çıkmadı": yarım kalan kapanış iptal edilir, belge sepette, ödeme yeniden alınır.
        Log.Write("YARIM FİŞ: kasiyer «fiş çıkmadı» dedi; ödemeler silindi, belge sepette (" + T.Money(cur.Calc().Total) + ").");
        // With "not printed", the reserved invoice number is released and cleared, so a new close
        // reserves a fresh one.
        if (cur.EbNo.Length > 0)
        {
            try { EBelge.NumaraBirak(cur.EbNo); }
            catch (Exception ex) { Log.Write("YARIM FİŞ: fatura numarası geri bırakılamadı: " + ex.Message); }
            cur.EbNo = ""; cur.EbEttn = "";
        }
        // A register cancel error is only logged, and the cleanup of the receipt continues anyway.
        try { okc.CancelReceipt(); } catch (Exception ex) { Log.Write("YARIM FİŞ: yazarkasa belgesi bırakılamadı: " + ex.Message); }
        // Clearing payments puts the receipt back in the unpaid state, so Pay must be run again
        // before closing.
        cur.Payments.Clear();
        cur.OkcOpen = false;
        SaveCur();
        SetDisp("Ödeme alınmadı", "Tekrar ödeme seçin", "");
        Toast("Belge sepette duruyor. Ödemeyi yeniden alın.", BK.Warning, 6000);
        RenderCart();
    }

    /// <summary>Yazarkasa fişi kapatırken okutulan barkodlar işlenir: fiş kapandıysa ürünler
    /// yeni belgeye eklenir; kapanmadıysa eklenmeyen ürünler kasiyere bildirilir.</summary>
    void BekleyenleriIsle(bool fisKapandi)
    {
        // Queued scans are added only when the receipt closed and no new receipt exists yet; in
        // every other case they are discarded after telling the cashier how many were lost.
        if (bekleyenOkutma.Count == 0) return;
        if (fisKapandi && cur is null)
        {
            while (bekleyenOkutma.Count > 0)
            {
                string kod = bekleyenOkutma.Dequeue();
                var hit = FindByCode(kod);
                // Each scan goes through Guard, so one failing product does not stop the rest of
                // the queue from being processed.
                if (hit != null) Guard(() => AddProduct(hit.P, hit.Q));
                else Toast("Ürün bulunamadı: " + kod, BK.Danger, 4000);
            }
        }
        else
        {
            int n = bekleyenOkutma.Count;
            bekleyenOkutma.Clear();
            Toast($"Fiş kapanamadığı için yazdırma sırasında okutulan {n} ürün eklenmedi; yeniden okutun.",
                  BK.Warning, 6000);
        }
    }

    void AfterClose(OkcResult r)
    {
        // A null cur means the receipt was already dropped while the register was closing, so the
        // result is ignored.
        if (cur == null) return;                       // ÖKC kapanırken iptal edildi
        if (!r.Ok)
        {
            // On failure the register receipt is cancelled and the payments are cleared, so the
            // cashier can take payment again on the same cart.
            okc.CancelReceipt();
            cur.Payments.Clear();
            cur.OkcOpen = false;
            SaveCur();
            OkcErr(r);
            SetDisp("Ödeme alınamadı", "Tekrar ödeme seçin", "");
            RenderCart();
            return;
        }
        // The register's Z and ERU numbers are stored on the receipt before it is saved as a
        // document.
        cur.OkcZ = r.FisZ;
        cur.OkcEru = r.FisEru;
        FinishDoc(r.FisNo);
    }

    // ─── e-Belge: fatura geçerli sayılır sayılmaz sırayla gönderilir ──────────
    void EBelgeSirayaAl(Doc doc)
    {
        try
        {
            // The customer is looked up again at queue time, so the queued invoice uses the
            // current customer card.
            var c = doc.Rc.CustId.HasValue ? Repo.GetCustomer(doc.Rc.CustId.Value) : null;
            EBelge.Kuyruga(A, doc, c);
            // Automatic sending is on unless entOtomatik is exactly "0", so an empty value also
            // enables it.
            if (A.XV("entOtomatik") != "0") EBelgeArkaPlan(true);
        }
        catch (Exception ex)
        {
            Log.Write("e-Belge sıraya alınamadı: " + ex);
            Toast("Fatura " + doc.Rc.EbNo + " e-Belge sırasına alınamadı: " + ex.Message +
                  "\nİşlemler › e-Belge Gönderimleri ekranından kontrol edin.", BK.Danger, 0);
        }
    }

    void EBelgeArkaPlan(bool satistan = false, bool hatalilarDahil = false)
    {
        // ebGonderiliyor stops overlapping runs; it is cleared only in the UI callback after the
        // send finishes.
        if (ebGonderiliyor || TestMode || !EBelge.Aktif(A)) return;
        ebGonderiliyor = true;
        var ayar = A;
        Task.Run(() =>
        {
            // The defaults stay at zero when sending throws, so an exception shows no message at
            // all, only a log entry.
            var r = (n: 0, h: 0);
            try { r = EBelge.BekleyenleriGonder(ayar, hatalilarDahil, false, true); }
            catch (Exception ex) { Log.Write("e-Belge gönderimi: " + ex.Message); }
            UI(() =>
            {
                ebGonderiliyor = false;
                // In the result, h above zero means failures and n counts sent invoices. A
                // finished credit balance takes priority over every other message.
                if (r.h > 0 && EBelge.KontorBitti) { KontorBittiUyar(); return; }
                // Failures caused by a sale get a result card; failures from other runs get only a
                // toast with the count.
                if (r.h > 0 && satistan)
                    SonucKart(false, "Fatura gönderilemedi",
                        (EBelge.SonGonderimHatasi.Length > 0 ? EBelge.SonGonderimHatasi : "Fatura Hızlı Bilişim'e gönderilemedi.")
                        + "\nFatura kasada kayıtlı. İşlemler › Belge › e-Belge Gönderimleri ekranından yeniden gönderilir.", 0);
                else if (r.h > 0)
                    Toast($"{r.h} fatura Hızlı Bilişim'e gönderilemedi. Belge › e-Belge Gönderimleri ekranından bakın.", BK.Warning, 8000);
                else if (r.n > 0)
                {
                    // e-Fatura/e-Arşiv kesildiğinde kasiyere aşırı haber verme:
                    // başarılı geri bildirim kısa bilgilendirme olarak gösterilir.
                    bool ok = true;
                    string baslik = "Fatura gönderildi";
                    string govde = r.n == 1
                        ? "Fatura Hızlı Bilişim'e gönderildi."
                        : r.n + " fatura Hızlı Bilişim'e gönderildi.";
                    // The remaining credit is added only when a value is known.
                    govde += EBelge.KontorKalan is int kk2 ? "\nKalan kontör: " + kk2.ToString("N0") : "";
                    SonucKart(ok, baslik, govde, 4000);
                }
            });
        });
    }

    void FinishDoc(string okcNo)
    {
        // Prompt, typed buffer and pending state are cleared first, so nothing typed for this sale
        // leaks into the next one.
        prompt = null; buf = "";
        ClearPend();
        var rc = cur!;
        Doc savedDoc;
        try
        {
            // TestMode builds an unsaved document numbered 1; otherwise the repository saves the
            // document and returns it.
            savedDoc = TestMode
                ? new Doc { Rc = rc, Ts = DateTime.Now, No = 1, Total = rc.Calc().Total,
                    Change = Fmt.R2(Math.Max(0, rc.Calc().Paid - rc.Calc().Total)), OkcNo = okcNo ?? "",
                    Kasa = Kasa, Cashier = user?.Name ?? "" }
                : Repo.SaveDoc(rc, A, Kasa, user!.Name, okcNo);
        }
        catch (Exception e)
        {
            // Yazarkasa fişi zaten basmış olabilir; fiş kaybolmasın diye belge dosyaya da yazılır.
            string yedek = Path.Combine(Klasorler.LogPos, "KAYDEDILEMEYEN_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".json");
            // The backup write is best effort: its own failure is swallowed, so the fallback
            // document below is still built.
            try { Directory.CreateDirectory(Path.GetDirectoryName(yedek)!); File.WriteAllText(yedek, J.S(rc)); } catch { }
            Log.Write("BELGE KAYDEDİLEMEDİ: " + e);
            Toast("ÖKC fişi kapandı ama belge veritabanına yazılamadı! Belge şu dosyada: " + yedek, BK.Danger, 0);
            // The fallback document has no number, and it lets the change display, customer
            // display and invoice queue continue as usual.
            savedDoc = new Doc { Rc = rc, Ts = DateTime.Now, Total = rc.Calc().Total,
                Change = Fmt.R2(Math.Max(0, rc.Calc().Paid - rc.Calc().Total)), OkcNo = okcNo ?? "" };
        }
        // Stok yerel listede gösterim amaçlı düşülür
        foreach (var e in rc.Live)
        {
            // Only products whose Stock is non-null are adjusted. For example, with Sign 1, a
            // quantity of 3 takes a stock of 10 down to 7.
            var p = products!.FirstOrDefault(x => x.Id == e.Pid);
            if (p?.Stock != null) p.Stock -= rc.Sign * e.Qty;
        }

        // Setting cur to null and then saving persists an empty cart, so a restart does not reopen
        // the finished sale.
        cur = null; sel = -1;
        SaveCur();
        // Müşteri ekranı fişle güncellensin
        try { if (CustomerDisplay != null && !CustomerDisplay.IsDisposed) CustomerDisplay.ShowReceipt(rc, savedDoc, A); } catch (Exception ex) { Log.Sessiz(ex); }
        done = null;
        if (!TestMode && A.O("paySound")) OdemeSesi.Cal();
        // When the customer display is closed, change is shown on the main display for paraUstuSn
        // seconds (default 20, minimum 1). Otherwise a thank-you is shown for sonSatisSn seconds
        // (default 6).
        if (savedDoc.Change > 0 && !MusteriEkraniAcik)
        {
            SetDisp("Para üstü", "", T.Num(savedDoc.Change));
            ParaUstuTamam();
            sonSatisBitis = DateTime.Now.AddSeconds(Math.Max(1, A.XI("paraUstuSn", 20)));
        }
        else { SetDisp("Teşekkür ederiz", "Toplam", T.Num(savedDoc.Total)); sonSatisBitis = DateTime.Now.AddSeconds(Math.Max(1, A.XI("sonSatisSn", 6))); }
        // Müşteri ekranı fişi 8 sn gösterir, sonra normal akışına döner.
        cdDoneUntil = DateTime.Now.AddSeconds(8);

        // Only invoices that received an integrator number are queued, which excludes invoices
        // numbered from the series fallback.
        if (rc.Type == "FATURA" && rc.EbNo.Length > 0 && !TestMode)
            EBelgeSirayaAl(savedDoc);     // fatura geçerli sayılır sayılmaz sırayla gönderilir

        // Hareket.Anlik runs after every document outside TestMode.
        if (!TestMode) Hareket.Anlik(A, cfg);

        // The drawer opens when drawerEachDoc is set and at least one payment is cash.
        RenderCart(); RenderGrid();
        // Nakit ödemeli her belgede çekmece açılır
        if (A.O("drawerEachDoc") && rc.Payments.Any(p => p.Type == "NAKIT")) CekmeceAc();
        // Belge metni ekranda gösterilir
        if (A.O("showReceipt")) ShowSheet(new TextSheet("Belge", Reports.DocText(savedDoc, A)));
        // A copy of the return is printed only when every payment is cash and the register is that
        // specific device type. It is printed on a background task, and only a failure is
        // reported.
        if (rc.Type == "IADE" && rc.Payments.Count > 0)
        {
            if (rc.Payments.All(p => p.Type == "NAKIT"))
            {
                // Nakit iadede Inpos yazarkasadan iade belgesi kopyası arka planda basılır.
                if (okc is InposOkc ip)
                {
                    string metin = IadeKopyasi32(rc, savedDoc);
                    Task.Run(() =>
                    {
                        OkcResult res;
                        try { res = YazarkasaMetinBas(ip, metin); }
                        catch (Exception ex) { res = OkcResult.Fail(ex.Message); }
                        if (!res.Ok) UI(() => Toast("İade belgesi kopyası yazarkasadan basılamadı: " + res.Message + "\nBelge listesinden tekrar yazdırabilirsiniz.", BK.Danger, 0));
                    });
                }
            }
        }
    }

    /// <summary>İade belgesi kopyası için 32 kolonluk düz metin.</summary>
    string IadeKopyasi32(Receipt rc, Doc doc)
    {
        // Left and right texts are aligned on a 32-column line. For example, "TOPLAM" with "12,50
        // TL" gets 18 spaces between them. A 30-character left text with an 8-character right text
        // is cut to 23 characters, plus one space, plus the right text.
        string SolSag(string l, string r) => l.Length + r.Length < 32
            ? l + new string(' ', 32 - l.Length - r.Length) + r
            : l[..Math.Max(0, 32 - r.Length - 1)] + " " + r;
        string cz = new('-', 32);
        var s = new StringBuilder();
        // The leading \x0001 character is written before the title and is part of the text sent to
        // the register.
        s.AppendLine("\x0001İADE BELGESİ");
        s.AppendLine(cz);
        s.AppendLine("TARİH   : " + Fmt.D(doc.Ts) + " " + doc.Ts.ToString("HH:mm"));
        s.AppendLine("BELGE NO: " + Fmt.No6(doc.No) + "  KASA " + Kasa);
        // The logged-in user's name wins over the cashier stored on the document; names are cut to
        // 22 characters to fit after the 10-character label.
        string kas = user?.Name ?? doc.Cashier ?? "";
        s.AppendLine("KASİYER : " + (kas.Length > 22 ? kas[..22] : kas));
        if (!string.IsNullOrWhiteSpace(rc.CustName))
            s.AppendLine("MÜŞTERİ : " + (rc.CustName.Length > 22 ? rc.CustName[..22] : rc.CustName));
        s.AppendLine(cz);
        foreach (var e in rc.Live)
        {
            s.AppendLine(e.Name.Length > 32 ? e.Name[..32] : e.Name);
            // Any unit that starts with K, such as KG, prints as KG; every other unit prints as
            // ADET.
            bool kg = (e.Unit ?? "").Trim().ToUpperInvariant().StartsWith("K");
            s.AppendLine(SolSag("  " + Fmt.Q(e.Qty, e.Unit) + (kg ? " KG" : " ADET") + " x " + Fmt.F2(e.Price),
                                Fmt.F2(e.LineTotal) + " TL"));
        }
        s.AppendLine(cz);
        s.AppendLine(SolSag("TOPLAM", Fmt.F2(doc.Total) + " TL"));
        // The refund line always repeats the document total.
        s.AppendLine(SolSag("NAKİT İADE", Fmt.F2(doc.Total) + " TL"));
        s.AppendLine(cz);
        return s.ToString();
    }

    void BankPay(int i)
    {
        IstegiBirak();
        if (SiparisEngel()) return;
        // The bank index is used as given to index A.Banks, and it is also passed on to Pay as the
        // button index.
        var b = A.Banks[i];
        // Inpos'ta banka (BKM) atanmamış kredi tuşuyla ödeme alınmaz.
        if (InposMode && string.IsNullOrWhiteSpace(b.BkmNo))
        {
            Toast("Bu kredi tuşuna banka (BKM) atanmamış. Tuşa sağ tıklayın / basılı tutun → Kredi tuşu atama.",
                  BK.Warning, 6000);
            return;
        }
        // Banka etiketinin başındaki sıra numarası ("1 - ") atılır.
        string icHead = System.Text.RegularExpressions.Regex.Replace(b.Label ?? "", @"^\d+\s*-\s*", "");
        // noChange makes Pay clamp a bank payment to the remaining balance, so a card payment can
        // never produce change.
        Pay("BANK", icHead, bank: i, noChange: true);
    }

}
