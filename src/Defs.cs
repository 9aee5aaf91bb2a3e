/*
 * Holds the static tables that describe the program's settings: version strings, boolean options,
 * typed extra settings, permission names, firm info keys and document display names. Each Opt's
 * Tab is really a group number: OptSekme turns it into the tab that shows it, and it also indexes
 * OptGroups for the group title. XF entries of type "S" carry their choice list, and the port
 * entries share the Coms array. DocName matches exactly and is case-sensitive, so "fatura", an
 * unknown code or null all fall to "FİŞ".
 */
using System.Linq;
namespace OblaLin;

/// <summary>Program parametrelerinin tanımları: seçenekler, ek ayarlar, yetkiler ve firma anahtarları.</summary>
public static class Defs
{
    /// <summary>
    /// Both values are compile-time constants, so an assembly that references them keeps the value
    /// it was built with until it is rebuilt. The shown code never builds Version from VersionNo,
    /// so a version change must update both literals by hand.
    /// </summary>
    public const string VersionNo = "2.1";
    /// <summary>
    /// The full product string. It is written out again rather than built from VersionNo, so it can
    /// fall out of step if only one of the two constants is edited.
    /// </summary>
    public const string Version = "OblaLin v2.1";

    /// <summary>Seçenek grubunun gösterildiği sekme; grupsuz seçenekler için -1.</summary>
    public static int OptSekme(int grup) => grup switch
    {
        >= 2 and <= 5 => 2,
        7 or 9 => 14,                           // Sesler · Uyarılar
        8 => 2,                                 // Tuş Takımı
        10 => 1,                                // Terazi Seçenekleri
        11 => 13,                               // Para Çekmecesi
        12 => 3,                                // Kısayol ve Reyon Yetkisi
        13 => 2,                                // QR Menü
        14 => 2,                                // Restoran
        _ => -1,                                // Grupsuz
    };

    /// <summary>Belge tipinin ekranda ve çıktıda görünen adı.</summary>
    public static string DocName(string t) => t switch
    {
        "FATURA" => "FATURA",
        "IADE" => "İADE",
        "IRSALIYE" => "İRSALİYE",
        _ => "FİŞ",
    };

    /// <summary>COM port seçimleri: YOK ve COM1..COM16.</summary>
    static readonly string[] Coms = new[] { "YOK" }.Concat(Enumerable.Range(1, 16).Select(i => "COM" + i)).ToArray();

    /// <summary>Kullanıcı yetkilerinin listede görünen adları.</summary>
    public static readonly string[] Perms =
    {
        "Ürün İndirimi", "Ara Toplam İndirimi", "Ürün Arttırımı", "Ara Toplam Arttırımı", "Ürün İptali",
        "Belge İptali", "Fiyat Gör", "Müşteri Seçimi", "Fiyatlı Satış", "Tutarlı Satış", "İade",
        "Sıfır Fiyatlı Ürün Satışı", "Tekrar Tuşu", "Belgeyi Bekletmeye Alma", "Kasa Giriş İşlemi",
        "Kasa Çıkış İşlemi", "Plasiyer Seçimi", "X Raporu", "Z Raporu", "Satış Adetleri Raporu",
        "Kasayı Kapatma", "Programdan Çıkış", "Programı Tekrar Başlatma", "Müşteri Kartı Manuel Giriş",
        "Yuvarlama İşlemi", "Miktar Azaltma İşlemi", "Miktar Arttırma İşlemi", "Çekmece Aç", "Müşteri Arama",
        "Fiş Plasiyer Değiştirme", "Ürün Plasiyer Değiştirme", "Tartılı Ürünlerin Miktarı Elle Girilebilsin",
    };

    /// <summary>Seçenek grubu adları; dizin, OptSekme'nin aldığı grup numarasıdır.</summary>
    public static readonly string[] OptGroups =
    {
        "", "", "Satış Ekranı", "Müşteri ve Plasiyer", "Belge ve Ödeme", "Bekletme", "", "Sesler", "Tuş Takımı", "Uyarılar",
        "Terazi Seçenekleri", "Para Çekmecesi", "Kısayol ve Reyon Yetkisi", "QR Menü", "Restoran",
    };

    /// <summary>Evet/hayır seçenekleri: anahtar, grup, varsayılan değer ve checkbox etiketi.</summary>
    public record Opt(string Key, int Tab, bool Def, string Label);
    /// <summary>
    /// The Tab value of each entry is a group number between 2 and 14, so it always indexes
    /// OptGroups safely. For example, keySound has 7, which OptSekme maps to tab 14, and
    /// OptGroups[7] gives "Sesler". Entries with 6 map to -1 in OptSekme and to the empty title at
    /// OptGroups[6], so they belong to no group. Def is the initial checked state of the checkbox.
    /// The Key strings are what identify each option, so renaming one separates it from any value
    /// already stored under the old key.
    /// </summary>
    public static readonly Opt[] Opts =
    {
        new("mergeQty", 2, true, "Satış Sırasında Miktar Birleştirme Yapılsın"),
        new("qrMenuAuto", 13, false, "Ürün Bilgisi Değişiminde QR Menü Güncellensin"),
        new("masaOnce", 14, true, "Her Adisyon Öncesi Masalar Gelsin (Restoran Modu)"),
        new("notFoundPopup", 9, true, "Ürün Bulunamadıysa Ekranda Uyarı Gösterilsin"),
        new("decimalQty", 2, false, "Gramajlı Ürün Harici Ondalıklı Miktar Girişine İzin Verilsin"),
        new("quickPrice", 6, true, "Ürün Kısayollarında Fiyat Bilgisi Görünsün"),
        new("hideCancelled", 2, true, "İptal Edilen Satırları Gösterme"),
        new("holdActive", 5, true, "Bekletmeye Alma Aktif Olsun"),
        new("heldFromList", 6, true, "Bekletilen Belgeler Listeden Seçilsin"),
        new("noZeroDoc", 2, true, "Sıfır Tutarlı Belge Kapatılmasın"),
        new("noAutoKbd", 6, true, "Ekran Klavyesi Otomatik Açılmasın"),
        new("plasiyerCheck", 3, false, "Her Ürün Satışından Önce Plasiyer Kontrolü Yapılsın"),
        new("groupStay", 2, true, "Grup Kısayolundan Ürün Seçildiğinde Geri Dönmesin"),
        new("shortcutLock", 12, false, "Ürün Kısayolu ve Reyon Adı Değiştirmek İçin Yönetici Şifresi İstensin"),
        new("showFx", 2, false, "Satış Sırasında Döviz Tutarı Gösterilsin"),
        new("keySound", 7, false, "Dokunmatik Ekranda Tuş Sesi Çalsın"),
        new("paySound", 7, true, "Ödeme Alındı Sesi Çalsın (Fiş Kesilince)"),
        new("errSound", 7, true, "Hata Sesi Çalsın (Tanımsız / Hatalı Ürün, Uyarılar)"),
        new("okcDownSound", 7, true, "Kasa Bağlantısı Koptuğunda Uyarı Sesi Çalsın"),
        new("fisLimitWarn", 9, true, "Fiş Limitine Yaklaşınca Uyarı Versin"),
        new("dbSizeWarn", 9, true, "Veritabanı Dolmak Üzereyken Uyarı Versin"),
        new("calcKeypad", 8, true, "Tuş Takımı Hesap Makinesi Sırası (Açık: 7-8-9 Üstte · Kapalı: 1-2-3 Üstte)"),
        new("showMargin", 6, false, "Ekranda Kâr Oranı Gösterilsin"),
        new("qty999", 6, false, "Miktar Limiti 99.999 Yerine 999.99 Kullanılsın"),
        new("noQtyEnterFix", 6, false, "Miktar + Enter ile Miktar Düzeltme Olmasın (QR Kod)"),
        new("noQtyCheck", 6, false, "Miktarlı Satış Yapılamaz Parametresi Kontrol Edilmesin"),
        new("fxBranchBalance", 6, false, "Fiyat Gör Sırasında Şube Bakiyeleri Görünsün"),
        new("logCancels", 6, false, "Bekletme ve Fiyat No Değişikliğinde İptaller Kaydedilsin"),
        new("promoAllSub", 6, false, "Ara Toplamda Ürün Promosyonlarında Tüm Öneriler Gelsin"),
        new("limitPromo", 6, false, "Limit (Fiyat Tipi) Promosyon Kontrolü Yapılsın"),
        new("noPointOnPromo", 6, false, "Promosyon Kazanıldığında Puan Kazanılmasın"),
        new("authCardBarcode", 6, false, "Yetkili Şifresi Girişinde Kart (Barkod) Okutulsun"),
        new("custRequired", 3, false, "Her Fiş Öncesi Müşteri Seçimi Zorunlu Olsun"),
        new("custPrice2", 6, false, "Müşterili Satışlar 2. Fiyat Tipi Üzerinden Olsun"),
        new("custPointTL", 6, true, "Cari Seçiminde Puan Yerine Puanın TL Karşılığı Yazsın"),
        new("custNameKbd", 6, false, "Müşteri Adı Girilirken Ekran Klavyesi Açılsın"),
        new("custBtnScreen", 6, true, "Müşteri Tuşunda Müşteri Ekranı Açılsın"),
        new("noCustConfirm", 6, false, "Müşteri Bulunduğunda Onay İstenmesin"),
        new("custCode16", 6, false, "Cari Kod Girişi 16 Haneden Fazla Olabilir"),
        new("hideCustBalance", 6, false, "Müşteri Ekranında Bakiye ve Hareket Gizlensin"),
        new("custDispCardNo", 6, true, "Müşteri Ekranında Kart No (Cari Kodu) da Olsun"),
        new("monthlyLimit", 6, false, "Aylık Alışveriş Limit Kontrolü Yapılsın (Müşteri Seçimi Zorunlu)"),
        new("payConfirm", 4, false, "Ödemede Onay Sorsun (çift basış)"),
        new("creditPoint", 6, false, "Kredi Kartından Puan Harcaması Yöntemiyle Tahsilat Alınabilsin"),
        new("onlyPointPay", 6, false, "Ödeme Yöntemi Olarak Sadece Puan Kullanılsın"),
        new("mealCash", 6, false, "Yemek Çeki Kullanılan Tahsilatlarda Harici Ödeme Kabul Edilmesin"),
        new("creditLimitScreen", 6, false, "Ödeme Sırasında Kredi Limit Onay Ekranını Göster"),
        new("giftWarn", 9, false, "Hediye Çeki Tutarının Tamamı Kullanılmıyorsa Uyarı Versin"),
        new("returnCust", 3, false, "İade Belgelerinde Cari Seçimi Zorunlu Olsun"),
        new("onlyReturnDocs", 6, false, "Kasadan Sadece İade Belgeleri Kesilebilsin"),
        new("noReturnByBarcode", 6, false, "Fiş Barkodu İle İade Alınmasın"),
        new("noReturnPricePerm", 6, false, "İadede Fiyat ve Tutar Değiştirme Yetkisi İstenmesin"),
        new("cancelNoNote", 4, true, "Belge İptalinde Açıklama Girilmesin"),
        new("drawerEachDoc", 11, false, "Her Fiş Öncesi Para Çekmecesi Açılsın"),
        new("cekmeceSes", 11, true, "Çekmece Aç Tuşunda Para Sesi Çalsın (Çılınk)"),
        new("zBlockHeld", 5, true, "Bekletme Listesinde Belge Var İse Z Raporu Alınamasın"),
        new("zDetail", 6, false, "Z Raporundan Sonra Detay Yazdırılsın"),
        new("noDailyZCheck", 6, false, "Günlük Z Raporu Kontrolü Olmasın"),
        new("zEdocList", 6, false, "Z Raporu Sonrası E-Belge Dökümü Yazdırılsın"),
        new("posEodBeforeZ", 6, false, "Z Raporundan Önce Banka POS Cihazı Gün Sonu Raporu Alınmasın"),
        new("noZDiff", 6, false, "Hesap Alımında Z Raporu ve Fark Tutarları Hesaplanmasın"),
        new("okcBuffer", 6, true, "Yazarkasada Fiş Basımı İçin Ön Bellek Kullanılsın"),
        new("olivettiBarcode", 6, false, "Olivetti Yazarkasada Fişe Ürün Barkodu Basılsın"),
        new("huginNoBarcode", 6, false, "Hugin Yazarkasada Barkod Basılmasın"),
        new("okcBarcodeOnly", 6, false, "Yazarkasa Değil Barkod Basımı Amacıyla Kullanılsın"),
        new("xzToPrinter", 6, false, "Yazarkasa X ve Z Raporları Yazıcıya Gönderilmesin"),
        new("noOkcReturn", 6, true, "Yazarkasadan İade Belgeleri Yazdırılmasın"),
        new("creditToOkc", 6, false, "Açık Ödeme (Veresiye) Yazarkasaya Gönderilsin"),
        new("noInvoiceOkc", 6, false, "Yazarkasaya Fatura Belgeleri Gönderilmesin"),
        new("noTicketOkc", 6, false, "Ticketlı Satışlar Yazarkasaya Gönderilmesin"),
        new("noPrintFis", 6, true, "Yazıcıdan Fiş Çıkmasın (Sadece X ve Z Raporu Yazdırılsın)"),
        new("noCancelPrint", 6, true, "Belge İptalleri Yazıcıya Gönderilmesin"),
        new("twoCopies", 6, false, "Ticketlı ve Veresiyeli Satışlarda 2 Nüsha Çıktı Alınsın"),
        new("showReceipt", 4, false, "Her Belgeden Sonra Belge Önizlemesi Gösterilsin"),
        new("scaleScreen", 6, true, "Terazili Ürünlerde Gramaj Ekranı Açılsın"),
        new("scaleContinuous", 10, false, "Teraziden Bilgileri Sürekli Gönderim Modunda Al"),
        new("scaleManualNoBarcode", 10, false, "Barkodsuz Terazide Gramaj Bilgisi Girilebilsin"),
        new("scalePriceChange", 6, true, "Tartılı Ürünlerde Tutar Değiştiğinde Fiyat Değişsin"),
        new("scaleSameWeight", 10, true, "Gramajlı Ürünlerde Aynı Gramaj Miktarı Art Arda Geçebilsin"),
        new("noScaleLog", 10, false, "Terazi Log Dosyası Oluşmasın"),
        new("noNetCheck", 6, true, "Network Kontrolü Yapılmasın"),
        new("moveDotFormat", 6, false, "Hareket Dosyası Noktalı Formatta Oluşsun"),
        new("moveNoSpecial", 6, false, "Hareket Dosyasında Programa Özel Bilgiler Eklenmesin"),
        new("creditXml", 6, false, "Veresiyeli Belgelerde e-Fatura / e-Arşiv XML Oluşsun"),
        new("orionNoDekont", 6, false, "Kredi Limit Kontrolünde Orion'a Cari Hareket Dekontu Yazılmasın"),
    };

    /// <summary>Ek ayarlar: anahtar, sekme, bölüm, etiket, tip, varsayılan değer ve seçim listesi.</summary>
    public record XF(string Key, int Tab, string Section, string Label, string Type = "T", string Def = "", string[]? Opts = null);
    /// <summary>
    /// Entries left at the record defaults get Type "T", an empty Def and no choice list. In every
    /// "S" entry here, Def is one of its choices, though not always the first one (sesSeviye
    /// defaults to the second item, "ORTA"). The "C" entries use "0" and "1" as their defaults.
    /// Unlike Opt, the Tab value here is stored as given and does not go through OptSekme. Coms is
    /// declared above this array, and static initializers run in textual order. That order is what
    /// makes the port entries receive the 17-item list ("YOK", COM1..COM16). If Coms were declared
    /// after this array, those entries would get null.
    /// </summary>
    public static readonly XF[] Ext =
    {
        new("sesSeviye", 14, "Ses Seviyesi", "Program Seslerinin Seviyesi (tuş, ödeme, hata)", "S", "ORTA", new[] { "DÜŞÜK", "ORTA", "YÜKSEK" }),
        new("sonSatisSn", 14, "Ekranda Kalma Süreleri (saniye)", "Satış Sonrası Tutar", "N", "6"),
        new("paraUstuSn", 14, "Ekranda Kalma Süreleri (saniye)", "Para Üstü Yazısı", "N", "20"),
        new("paraKartSn", 14, "Ekranda Kalma Süreleri (saniye)", "Para Üstü Kartı", "N", "8"),
        new("uyariSn", 14, "Ekranda Kalma Süreleri (saniye)", "Sarı Uyarı Kartı", "N", "5"),
        new("kritikUyariSn", 14, "Ekranda Kalma Süreleri (saniye)", "Kırmızı uyarı kartı (0: dokunulana kadar)", "N", "8"),
        new("fisLimitOran", 14, "Uyarı Sınırları (%)", "Fiş Limiti Yaklaşma Uyarısı (limitin yüzdesi)", "N", "90"),
        new("dbSizeOran", 14, "Uyarı Sınırları (%)", "Veritabanı Doluluk Uyarısı", "N", "80"),

        new("subeKodu", 0, "Mağaza", "Şube Kodu"),
        new("promoWarn", 0, "Mağaza", "Promosyon Uyarı Oranı (%)", "N", "0"),
        new("fisAdetLimit", 0, "Mağaza", "Fiş Adet (satır) Limiti", "N", "0"),
        new("kdvCtrl", 0, "Mağaza", "Ödemede Kontrol Edilen KDV Oranları", Def: "0,1,10,20"),
        new("dataDir", 10, "Orion Klasörleri", "Orion DATA klasörü (boş: programın DATA klasörü)", "D"),
        new("msgDir", 10, "Orion Klasörleri", "Orion MESAJ klasörü (boş: DATA klasörü)", "D"),
        new("moveDir", 10, "Orion Klasörleri", "Hareket dosyası klasörü (boş: DATA\\HAREKET)", "D"),

        new("prnFatura", 13, "Yazıcılar", "Fatura Yazıcısı", "P", "KASA"),
        new("prnFis", 13, "Yazıcılar", "Fiş Yazıcısı", "P", "KASA"),
        new("prnIade", 13, "Yazıcılar", "İade (GPS) Yazıcısı", "P", "KASA"),
        new("prnIrsaliye", 13, "Yazıcılar", "İrsaliye Yazıcısı", "P", "KASA"),
        new("prnRapor", 13, "Yazıcılar", "Rapor Yazıcısı", "P", "KASA"),

        new("dispPort", 1, "Diğer Cihazlar", "Gösterge (pole display) Portu", "S", "YOK", Coms),
        new("kbdType", 1, "Diğer Cihazlar", "Klavye Tipi", "S", "YOK", new[] { "YOK", "USB PROGRAMLANABİLİR", "PS2 PROGRAMLANABİLİR", "POS KLAVYE (COM)" }),
        new("kbdPort", 1, "Diğer Cihazlar", "Klavye Portu", "S", "YOK", Coms),
        new("barcodePort", 1, "Diğer Cihazlar", "Barkod Okuyucu Portu", "S", "YOK", Coms),
        new("barcodeCom", 1, "Diğer Cihazlar", "Barkod Port Ayarı", Def: "9600,n,8,1"),
        new("barcodeWake", 1, "Diğer Cihazlar", "Okuyucu Uyandırma (ekrana dokununca)", "S", "AÇIK", new[] { "AÇIK", "KAPALI" }),
        new("barcodeWakeCmd", 1, "Diğer Cihazlar", "Uyandırma komutu (boş = yalnız DTR/RTS)"),
        new("barkodOnEk", 1, "Diğer Cihazlar", "Barkod Okuyucu Ön Eki", "S", "OTOMATİK", new[] { "OTOMATİK", "YOK", "BAŞTAKİ 0'I SİL", "BAŞTAKİ 00'I SİL" }),

        new("calismaModu", 0, "Çalışma Modu", "Çalışma Modu (Servis Menüsünden tek tuşla değişir)", "S", "MARKET", new[] { "MARKET", "RESTORAN" }),

        new("managerPath", 10, "Harici Programlar", "Merkez Program (Manager) Yolu"),

        new("ebLisans", 5, "e-Belge Lisansı", "e-Belge (faturalı satış) Lisans Anahtarı"),
        new("integrator", 5, "e-Belge Entegratörü", "Entegratör Firma", "S", "YOK",
            new[] { "YOK", "Hızlı Bilişim", "Uyumsoft", "Logo", "Mysoft", "İzibiz", "QNB eFinans", "Turkcell eŞirket", "Diğer" }),
        new("entApiKey", 5, "e-Belge Entegratörü", "ApiKey (Hızlı'nın OblaLin'a verdiği)", "W"),
        new("entKullanici", 5, "e-Belge Entegratörü", "Kullanıcı Adı"),
        new("entParola", 5, "e-Belge Entegratörü", "Parola", "W"),
        new("entOrtam", 5, "e-Belge Entegratörü", "Ortam", "S", "CANLI", new[] { "CANLI", "TEST" }),
        new("entServis", 5, "e-Belge Entegratörü", "Servis adresi (boş = varsayılan)"),
        new("entGB", 5, "e-Belge Entegratörü", "Gönderici Birim Etiketi (GB)"),
        new("turmobKey", 5, "e-Belge Entegratörü", "Mali müşavir e-Birlik (TÜRMOB) anahtarı (isteğe bağlı: cari kartına adres ve vergi dairesi getirir)"),
        new("entOtomatik", 5, "e-Belge Entegratörü", "e-Belge otomatik gönderilsin (kapalıysa faturalar e-Belge ekranından elle gönderilir)", "C", "1"),
        new("fax", 5, "e-Belge Entegratörü · Belge Ayarları", "Faks"),
        new("cargo", 5, "e-Belge Entegratörü · Belge Ayarları", "Kargo Firması"),
        new("arsivLimit", 5, "e-Belge Entegratörü · Belge Ayarları", "e-Arşiv Fiş Limiti (₺)", "N", "12000"),
        new("arsivRequired", 5, "e-Belge Entegratörü · Belge Ayarları", "Limit Üstünde e-Arşiv Zorunlu", "C", "1"),
        new("istisnaKod", 5, "e-Belge Entegratörü · Belge Ayarları", "İstisna Kodu"),
        new("istisnaAciklama", 5, "e-Belge Entegratörü · Belge Ayarları", "İstisna Açıklaması"),
        new("irsaliyeSeri", 5, "e-Belge Entegratörü · Belge Ayarları", "G. pusulası / irsaliye seri"),
        new("xmlDir", 5, "e-Belge Entegratörü · Belge Ayarları", "e-Belge klasörü (gönderilecek XML'ler; GIDEN_BELGE ve HATALI_BELGE yanına açılır)", "D"),
        new("efaturaType", 5, "e-Belge Entegratörü · Belge Ayarları", "e-Fatura Tipi", "S", "TEMEL FATURA", new[] { "TEMEL FATURA", "TİCARİ FATURA" }),
        new("noArsivXml", 5, "e-Belge Seçenekleri", "e-Arşiv XML Oluşturulmasın", "C", "0"),
        new("noFaturaXml", 5, "e-Belge Seçenekleri", "e-Fatura XML Oluşturulmasın", "C", "0"),
        new("noXmlWithCust", 5, "e-Belge Seçenekleri", "Müşterili Satışlarda XML Oluşmasın", "C", "0"),
        new("internetSale", 5, "e-Belge Seçenekleri", "İnternet Satış Faturası Kesilsin", "C", "0"),
        new("hidePayInfo", 5, "e-Belge Seçenekleri", "Ödeme Bilgileri Belgede Görünmesin", "C", "0"),
        new("giderPusulasi", 5, "e-Belge Seçenekleri", "Gider Pusulası Kesilebilsin", "C", "0"),
        new("deptInsteadOfProduct", 5, "e-Belge Seçenekleri", "Ürün Yerine Departman Bilgileri Görünsün", "C", "0"),
        new("ticketArsiv", 5, "e-Belge Seçenekleri", "Ticket (yemek çeki) Satışlarda e-Arşiv Oluşsun", "C", "0"),
        new("qrMenuAdres", 9, "QR Menü", "QR Menü Sunucu Adresi", Def: "https://qrmenu.oblalin.example"),
        new("qrMenuKod", 9, "QR Menü", "Bağlantı kodu (Servis › Bakım › «QR Menü Bağlantı Kodu» ile üretilir; QR Menü panelinde Ayarlar › OBLALIN'a yazılır)"),
        new("krdAcik", 9, "Orion · kredi kodları (Orion kredi tip tanımıyla aynı olmalı)", "Veresiye / Açık Ödeme Kredi Kodu", "N", "50"),
        new("krdYemek", 9, "Orion · kredi kodları (Orion kredi tip tanımıyla aynı olmalı)", "Yemek Kartı Kredi Kodu", "N", "39"),
        new("krdHediye", 9, "Orion · kredi kodları (Orion kredi tip tanımıyla aynı olmalı)", "Hediye Çeki Kredi Kodu", "N", "40"),
        new("krdPuan", 9, "Orion · kredi kodları (Orion kredi tip tanımıyla aynı olmalı)", "Puan Harcama Kredi Kodu", "N", "41"),
        new("krdHavale", 9, "Orion · kredi kodları (Orion kredi tip tanımıyla aynı olmalı)", "Havale / EFT Kredi Kodu", "N", "42"),
        new("orionAuto", 9, "Orion", "Orion Verilerini Otomatik Al (MESAJ dosyası izlenir)", "C", "0"),
        new("orionKasaId", 9, "Orion", "Orion kasa ID (MESAJ.<no>; boş = kasa kodu)"),
        new("orionDepo", 99, "Orion", "Sipariş Depo ID", "N", "0"),
        new("orionDb", 99, "Orion", "Veritabanı"),
        new("orionUser", 99, "Orion", "Kullanıcı Kodu"),
        new("perakendeCari", 99, "Orion", "Perakende Cari Kodu"),
        new("httpService", 99, "HTTP Servis", "Servis Adresi"),
        new("httpKey", 99, "HTTP Servis", "API Anahtarı"),
        new("httpDate", 99, "HTTP Servis", "Son Aktarım Tarihi"),
        new("wgUser", 99, "WhatsGoo", "Kullanıcı Kodu"),
        new("wgPass", 99, "WhatsGoo", "Şifre"),
        new("smmKey", 99, "SMM (mali müşavir)", "Mali Müşavir Anahtarı"),
        new("smmUser", 99, "SMM (mali müşavir)", "Servis Kullanıcı Adı"),
        new("smmPass", 99, "SMM (mali müşavir)", "Servis Şifresi"),
        new("posType", 99, "Banka POS Cihazı", "POS Cihazı Tipi", "S", "Cihaz yok",
            new[] { "Cihaz yok", "Ingenico", "Verifone", "Pavo", "Beko", "Hugin", "Profilo" }),
        new("posUrl", 99, "Banka POS Cihazı", "POS Cihazı Adresi (URL)"),
        new("posPort", 99, "Banka POS Cihazı", "POS Cihazı Port No"),
        new("posSerial", 99, "Banka POS Cihazı", "POS Cihazı Seri No"),
        new("paperSize", 99, "Banka POS Cihazı", "Kağıt Boyutu", "S", "58 mm", new[] { "58 mm", "80 mm" }),
        new("posTest", 99, "Banka POS Cihazı", "Test Cihazı", "C", "0"),
        new("slipPrint", 99, "Banka POS Cihazı", "Slip Yazdır", "C", "0"),
        new("smsFirm", 99, "SMS", "SMS Firması", "S", "Gönderim yapılmayacak",
            new[] { "Gönderim yapılmayacak", "Netgsm", "İleti Merkezi", "Mutlucell", "JetSMS" }),
        new("smsTitle", 99, "SMS", "Başlık"),
        new("smsUser", 99, "SMS", "Kullanıcı Adı"),
        new("smsPass", 99, "SMS", "Şifre"),
        new("smsText", 99, "SMS", "İçerik ([MUSTERIADI], [ONAYKODU])"),
        new("smsGroups", 99, "SMS", "Gönderilecek Cari Grupları (,)"),
    };

    /// <summary>Firma bilgisi anahtarları.</summary>
    public static readonly string[] FirmKeys =
    {
        "unvan", "vergiNo", "vergiDairesi", "mersis", "tel", "eposta", "web", "iban", "adres", "binaNo",
        "postaKodu", "ilce", "il", "arsivSeri", "faturaSeri", "giderSeri", "faturaSira", "arsivSira", "giderSira",
    };
}
