/*
 * Translates Turkish user-interface text into English or Russian at run time, using the Turkish
 * wording itself as the key. A caller passes the displayed Turkish text to T. On first use, Build
 * parses the embedded Turkish|English|Russian table into one dictionary. T then tries a
 * whole-string lookup through Look, and if that fails, Cevir retries on a stripped prefix, on
 * double-space-separated pieces and on separate lines. Text that matches nothing comes back
 * unchanged, and when EksikTopla is set, such Turkish-looking text is gathered into Eksik. The
 * dictionary and the set of known outputs are built once and kept in static fields, while Code
 * picks the output column on every call, so switching language needs no rebuild.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace OblaLin;

/// <summary>
/// Static, so the chosen language, the parsed table, the cached output set and the collected misses
/// are shared by every caller in the process.
/// </summary>
public static class L
{
    /// <summary>
    /// Selects the output. "TR" makes T return its input untouched, "RU" makes Look read the
    /// Russian column, and any other value, "EN" included, makes Look read the English column.
    /// Nothing here checks the value against Languages. It is read on each call, so a change takes
    /// effect on the next T call without rebuilding the table.
    /// </summary>
    public static string Code = "TR";
    /// <summary>
    /// Code and display name for each selectable language, each name written in its own language. T
    /// and Look read Code directly and do not consult this array.
    /// </summary>
    public static readonly (string Code, string Name)[] Languages =
    {
        ("TR", "Türkçe"),
        ("EN", "English"),
        ("RU", "Русский"),
    };
    /// <summary>
    /// Separates a leading marker from the body. Group 1 is one of three forms: digits then " - ";
    /// digits then two spaces, a middle dot and two spaces; or one to three characters that are
    /// neither letters, digits nor whitespace, followed by one to three whitespace characters.
    /// Group 2 is the non-empty rest, and Singleline lets it span newlines. An emoji outside the
    /// basic plane is two UTF-16 chars, so it still fits the one-to-three limit. Example: "03  ·
    /// Tamam" gives group 1 "03  ·  " and group 2 "Tamam".
    /// </summary>
    private static readonly Regex OnEk = new(@"^(\d+ - |\d+  ·  |[^\p{L}\p{N}\s]{1,3}\s{1,3})(.+)$",
        RegexOptions.Compiled | RegexOptions.Singleline);
    private static readonly CultureInfo Tr = new("tr-TR");

    /// <summary>
    /// Parsed table, null until the first T call that gets past the Turkish-mode check. The key is
    /// Turkish text. Build fills the tuple field named Tr from the second, English column and Li
    /// from the third, Russian column.
    /// </summary>
    private static Dictionary<string, (string Tr, string Li)>? _d;
    /// <summary>
    /// When true, T records text that found no translation, contains a letter and is at most 200
    /// chars long into Eksik. It is read on every miss, so it can be switched at any time without
    /// rebuilding anything.
    /// </summary>
    public static bool EksikTopla;
    /// <summary>
    /// Untranslated inputs collected by T, capped at 6000 entries. T adds to it only while holding
    /// a lock on this same set. It uses the default string comparer, which is ordinal and
    /// case-sensitive, so "Kasa" and "KASA" would be separate entries.
    /// </summary>
    public static readonly System.Collections.Generic.HashSet<string> Eksik = new();
    /// <summary>
    /// Cache behind Ciktilar. It is filled once from the table, and nothing in this class clears or
    /// rebuilds it.
    /// </summary>
    private static System.Collections.Generic.HashSet<string>? _cikti;

    /// <summary>
    /// Türkçe bir metin için geçerli dildeki karşılığı.
    /// </summary>
    public static string T(string s)
    {
        // Returns before building anything, so in Turkish mode the table is never parsed and no
        // misses are collected. Null and empty strings are passed back as they are in every
        // language.
        if (Code == "TR" || string.IsNullOrEmpty(s)) return s;
        // One-time parse on first need. After this line _d is non-null, which Look and Ciktilar
        // rely on through their null-forgiving access.
        if (_d == null) _d = Build();
        // First attempt: the whole string exactly as given, with no trimming. Rows such as "🎧
        // Uzak Destek" and "✕  Kapat" are keyed with their prefix, so they match here and never
        // reach Cevir.
        if (Look(s, out var x)) return x;

        // Cevir hands back its own argument when none of its strategies finds anything, and the
        // ReferenceEquals test below detects exactly that. A successful strategy returns a
        // concatenated or joined string instead. Only such unchanged results, up to 200 chars and
        // with at least one letter, are candidates for collection, so symbol-only or numeric
        // labels are never recorded.
        string y = Cevir(s);
        // Toplayıcı: Türkçe GÖRÜNÜR ama ÇEVRİLMEMİŞ (zaten Türkçe olanı değil)
        if (EksikTopla && ReferenceEquals(y, s) && s.Length <= 200
            && s.Any(char.IsLetter))
        {
            // The lock covers the count check, the Ciktilar test and the add, so concurrent T
            // calls cannot push the set past 6000, and Ciktilar's first build happens under this
            // lock. Known outputs are skipped: "Cashier" passed in English mode misses every
            // Turkish key, but it is itself a translation result, so it is not recorded. A
            // repeated miss is harmless because adding an existing string to a HashSet changes
            // nothing.
            lock (Eksik)
                if (Eksik.Count < 6000 && !Ciktilar.Contains(s)) Eksik.Add(s);
        }
        // Either the translation or the original string object; untranslated text is still
        // displayable as Turkish.
        return y;
    }

    /// <summary>Sözlükteki tüm çeviri sonuçları; zaten çevrilmiş bir metin
    /// eksik listesine girmez.</summary>
    private static System.Collections.Generic.HashSet<string> Ciktilar
    {
        // Built on first read and reused afterwards. It dereferences _d, so it only works after T
        // has built the table; T reads it only after that point.
        get
        {
            if (_cikti != null) return _cikti;
            // Case-insensitive, so an output in another casing still counts as known. For example,
            // "CASHIER", which Look produces by uppercasing "Cashier" for all-caps input, is
            // treated as the same text.
            var s = new System.Collections.Generic.HashSet<string>(
                StringComparer.OrdinalIgnoreCase);
            // Both language columns go in regardless of Code, so text already in English is
            // ignored even while Russian is selected, and the other way round. The values of
            // lowercase copies are added too, so a casing kept only in an earlier duplicate row is
            // covered as well.
            foreach (var v in _d!.Values) { s.Add(v.Tr); s.Add(v.Li); }
            // Assigns the cache and returns it in one expression; later reads take the early
            // return above.
            return _cikti = s;
        }
    }

    /// <summary>
    /// Fallback strategies tried in a fixed order: prefix plus body, then double-space pieces, then
    /// lines. The first strategy that translates anything returns at once. Text containing both
    /// double spaces and newlines is therefore handled by pieces alone whenever any piece matches,
    /// and the line split is then never tried.
    /// </summary>
    private static string Cevir(string s)
    {
        // "<sayı/sembol + boşluk> Metin" biçimi: ✅ Tamam, 🎧 Uzak Destek,
        // "202 - Aile ürünleri", "03  ·  …". Önek yerinde dursun, gövde çevrilsin.
        var m = OnEk.Match(s);
        // Only the trimmed body is looked up, and the prefix is copied back verbatim. If the body
        // is unknown, the regex match is ignored and the next strategy runs. Example in English
        // mode: "03  ·  Tamam" gives "03  ·  " plus "OK", so "03  ·  OK"; "12 - Kasiyer" becomes
        // "12 - Cashier". Whitespace at the end of the body is not kept.
        if (m.Success && Look(m.Groups[2].Value.Trim(), out var b))
            return m.Groups[1].Value + b;

        // Bir satırda çift boşlukla ayrılmış parçalar ("NAKİT  Alınan"):
        // her PARÇAYI ayrı ÇEVİR, ayırıcıyı koru.
        if (s.Contains("  "))
        {
            // Splits on exactly two spaces. A run of three leaves one space on the front of the
            // next piece, and four in a row produce an empty piece, which Look rejects. Example:
            // "NAKİT  Alınan" gives "NAKİT" and "Alınan".
            var parca = s.Split("  ");
            // Records whether any piece changed. Without a hit the pieces are discarded and s
            // falls through to the line strategy untouched.
            var yapildi = false;
            // Each piece is looked up on its own, so a partly known line comes back mixed, with
            // translated pieces next to Turkish ones.
            for (int k = 0; k < parca.Length; k++)
            {
                if (Look(parca[k].Trim(), out var b2))
                {
                    // Swaps only the trimmed text inside the piece, so the edge spaces left by the
                    // split survive the replacement. Continuing the example in English mode, the
                    // pieces become "CASH" and "Received".
                    parca[k] = parca[k].Replace(parca[k].Trim(), b2);
                    // One hit is enough for the whole joined line to be returned, even if other
                    // pieces stay Turkish.
                    yapildi = true;
                }
            }
            // Rejoins with the same two-space separator, giving "CASH  Received".
            if (yapildi) return string.Join("  ", parca);
        }

        // Çok satırlı metin: SATIR SATIR ayır, HER SATIRI ayrı ÇEVİR,
        // tekrar birleştir.
        if (s.Contains('\n'))
        {
            // Splits on line feeds only. A carriage return before a line feed stays at the end of
            // its line, and Trim removes it only from lines that get translated.
            var satir = s.Split('\n');
            // Same role as in the piece strategy: without any hit the split lines are thrown away.
            var yapildi = false;
            for (int k = 0; k < satir.Length; k++)
            {
                // A matched line is replaced entirely by the translation, so its indentation and
                // surrounding whitespace are lost, while unmatched lines keep their original text.
                // Example in Russian mode: "Toplam\nKalan" matches no prefix and has no double
                // space, so it reaches this split and becomes "Итого\nОстаток".
                if (Look(satir[k].Trim(), out var b3))
                { satir[k] = b3; yapildi = true; }
            }
            // Rejoins with a bare line feed.
            if (yapildi) return string.Join('\n', satir);
        }
        // Returning the same reference tells T that nothing was translated.
        return s;
    }

    /// <summary>
    /// Looks s up and writes the selected column to r, returning false when there is no usable
    /// entry. T uses it for the whole string, and Cevir uses it for each prefix body, piece and
    /// line.
    /// </summary>
    private static bool Look(string s, out string r)
    {
        // Assigned before any exit, so the out parameter is set on every path as the language
        // requires; on a miss, r equals s.
        r = s;
        // Empty input comes from Cevir's splits, for example four spaces in a row or a blank line,
        // and never counts as a hit.
        if (s.Length == 0) return false;
        // The dictionary compares keys exactly. The second lookup uses the Turkish lowercase form
        // of s, which meets the lowercase copy that Build stores for every key.
        if (_d!.TryGetValue(s, out var v) || _d.TryGetValue(s.ToLower(Tr), out v))
        {
            // Selects the column by Code. "RU" reads Li, and every other non-Turkish code reads
            // the tuple field named Tr, which holds the English column.
            var e = Code == "RU" ? v.Li : v.Tr;
            // A row whose chosen column is blank counts as a miss, so the caller keeps the Turkish
            // text or goes on to its next strategy.
            if (string.IsNullOrEmpty(e)) return false; // TABLODA YOK → düşme
            // BÜYÜK-HARF SÖZCÜK BÜYÜK KALIR ("KASİYER:" → "CASHIER:"). Sözlük
            // "kasiyer" yine tanır (küçük anahtar); çeviri BÜYÜK YAZDIRILIR.
            bool busuk = s.Any(char.IsLetter)
                && s.Where(char.IsLetter).All(char.IsUpper);
            // Uppercasing applies when s has at least one letter and every letter is uppercase;
            // digits and symbols are ignored. Example: "MÜŞTERİ" is not a key, but its Turkish
            // lowercase "müşteri" is stored from the "Müşteri" row. That gives "Customer", then
            // "CUSTOMER", or "ПОКУПАТЕЛЬ" in Russian mode. Mixed-case input and input without
            // letters get the table text unchanged.
            r = busuk ? e.ToUpperInvariant() : e;
            // r now holds the translated, possibly uppercased text.
            return true;
        }
        // Neither the exact text nor its Turkish lowercase form is a key.
        return false;
    }

    /// <summary>
    /// Parses Data into an exact-match dictionary that also holds a Turkish lowercase copy of each key.
    /// </summary>
    private static Dictionary<string, (string Tr, string Li)> Build()
    {
        // Keys are compared exactly, so rows such as "Ara toplam", "ARA TOPLAM" and "Ara Toplam"
        // stay separate entries. Their shared lowercase key takes the first of them.
        var d = new Dictionary<string, (string Tr, string Li)>(StringComparer.Ordinal);
        // Splits the verbatim Data literal on line feeds. The blank first line and the
        // whitespace-only last line have no '|', so the length check below drops them. Any
        // carriage returns left by the source's line endings end up at the end of the third
        // column, where its Trim removes them.
        foreach (var satir in Data.Split('\n'))
        {
            // Fields are Turkish, English and Russian in that order; a row with more than three
            // fields keeps only the first three.
            var p = satir.Split('|');
            // Rows with fewer than three fields are skipped rather than raising an error.
            if (p.Length < 3) continue;
            // Trimmed, so the row "Kasiyer: |Cashier: |Кассир: " is stored under "Kasiyer:" with
            // "Cashier:" as its English text, and the trailing spaces are gone. Inner runs, such
            // as the two spaces in "☰  İşlemler", are kept and must be matched exactly.
            var anahtar = p[0].Trim();
            // Plain assignment, so when the same Turkish key appears twice, the later row wins.
            // "Stok Listesi" occurs first with "Stock List" and later with "Stock list", and the
            // exact key ends up with "Stock list". The same happens with "Uzak Destek", which ends
            // up with "Remote support".
            d[anahtar] = (p[1].Trim(), p[2].Trim());
            // Same culture as Look's fallback, so a key containing "İ" or "I" folds the same way
            // as the input it is compared with.
            var kucuk = anahtar.ToLower(Tr);
            // Added only if absent, so an earlier row's lowercase copy, or an earlier key that was
            // already lowercase, is never overwritten here. For "Stok Listesi", the key "stok
            // listesi" keeps "Stock List" from the first row. For a key already in lowercase this
            // line does nothing, and a later exact row with that same text replaces the entry
            // through the line above.
            if (!d.ContainsKey(kucuk)) d[kucuk] = (p[1].Trim(), p[2].Trim());
        }
        // Holds every exact key plus the lowercase copies; Look picks the column from it by Code
        // at call time.
        return d;
    }

    // Satırlar: Türkçe|English|Русский. Ekranda GÖRÜNEN metinler.
    // Eşleşmeyen Türkçe metin DOKUNULMAZ (güvenli geri düşüş).
    const string Data = @"
Raporlar|Reports|Отчёты
İşlemler|Operations|Операции
☰  İşlemler|☰  Operations|☰  Операции
Uzak Destek|Remote Support|Удалённая помощь
🎧  Uzak Destek|🎧  Remote Support|🎧  Удал. помощь
Ürün ara  (yazmaya başlayın)  ·  barkod okutun|Search product (start typing) · scan barcode|Поиск товара (начните ввод) · сканируйте штрихкод
Tümü|All|Все
HIZLI ÜRÜN|QUICK ITEMS|БЫСТРЫЕ ТОВАРЫ
MANAV|PRODUCE|ОВОЩИ
MEYVELER|FRUITS|ФРУКТЫ
ŞARKÜTERİ|DELI|ГАСТРОНОМИЯ
FİŞ|RECEIPT|ЧЕК
FATURA|INVOICE|СЧЁТ
İADE|RETURN|ВОЗВРАТ
İRSALİYE|DELIVERY NOTE|НАКЛАДНАЯ
Müşteri|Customer|Покупатель
Fiyat|Price|Цена
Tutar|Amount|Сумма
Plasiyer|Rep|Агент
Sil|Delete|Удалить
Ara toplam|Subtotal|Промежуточный итог
ARA TOPLAM|SUBTOTAL|ПРОМЕЖ. ИТОГ
Ara Toplam|Subtotal|Промеж. итог
İndirim|Discount|Скидка
KDV (dahil)|VAT (incl.)|НДС (вкл.)
Ödenen / Kalan|Paid / Remaining|Оплачено / Остаток
kalem|items|позиций
PARA ÜSTÜ|CHANGE|СДАЧА
Alınan|Received|Получено
ALINAN ÜRÜNLER|YOUR ITEMS|ВАШИ ПОКУПКИ
Para üstü|Change|Сдача
NAKİT|CASH|НАЛИЧНЫЕ
Diğer Ödeme|Other payment|Другая оплата
KREDİ 3|CARD 3|КАРТА 3
Miktar ×|Qty ×|Кол-во ×
Fiyat Gör|Price Check|Цена
İndirim %|Discount %|Скидка %
İndirim ₺|Discount ₺|Скидка ₺
Arttırım|Surcharge|Наценка
Beklet|Hold|Отложить
Bekleyen Satışlar|Held sales|Отложенные продажи
Bekleyenler|Held|Отложенные
Bekleyen belge yok|No held documents|Нет отложенных документов
Bekleyen Belgeler|Held documents|Отложенные документы
Bekletmeye alındı|Put on hold|Отложено
Mevcut Satışı Beklet|Hold current sale|Отложить продажу
Tüm bekletme yerleri dolu|All hold slots are full|Все ячейки заняты
Geri alındı|Recalled|Возвращено
Kalan|Remaining|Остаток
Ödenen|Paid|Оплачено
Toplam|Total|Итого
Tekrar|Repeat|Повтор
E-Belge|E-Document|Э-документ
Satır Sil|Delete Line|Удалить строку
Tutarlı Satış|By Amount|На сумму
Satır İptal|Void Line|Отм. строки
Belge İptal|Void Receipt|Отмена чека
Fiyat Tipi|Price Level|Тип цены
Stok Listesi|Stock List|Товары
Belge Listesi|Receipts|Чеки
ENTER|ENTER|ВВОД
TEKRAR|PRESS|НАЖМИТЕ
BASIN|AGAIN|СНОВА
ONAYLAMAK İÇİN|PRESS AGAIN|НАЖМИТЕ СНОВА
TEKRAR BASIN|TO CONFIRM|ДЛЯ ПОДТВЕРЖДЕНИЯ
✕  Kapat|✕  Close|✕  Закрыть
Kapat|Close|Закрыть
Çıkış|Exit|Выход
HOŞ GELDİNİZ|WELCOME|ДОБРО ПОЖАЛОВАТЬ
Tamam|OK|ОК
Gönder|Send|Отправить
Önizlemeyi Yenile|Refresh preview|Обновить просмотр
Klavye|Keyboard|Клавиатура
Özel Not Yaz|Write custom note|Написать заметку
Hazır Not Ekle|Add preset note|Добавить готовую заметку
Kasiyer Ekle|Add cashier|Добавить кассира
Yeni Müşteri|New customer|Новый покупатель
Yeni Tip|New type|Новый тип
e-Fatura Mükellef Listesini Şimdi Güncelle|Update e-Invoice taxpayer list now|Обновить список плательщиков e-Fatura
Dizayn|Design|Макет
Tasarımcıda Aç|Open in designer|Открыть в дизайнере
Önizle|Preview|Просмотр
Kayıtlı Müşterilerden Seç|Choose from saved customers|Выбрать из сохранённых покупателей
Klasör|Folder|Папка
e-Belge Göster|Show e-Document|Показать e-документ
Faturayı Göster|Show invoice|Показать счёт
Tarih Seç|Pick date|Выбрать дату
Kopyala|Copy|Копировать
GİB Durumu|Tax office status|Статус в налоговой
Lisansı Şimdi Doğrula|Verify licence now|Проверить лицензию
Bağlantıyı Test Et|Test connection|Проверить связь
e-Fatura Mükellefi Sorgula|Look up e-Invoice taxpayer|Проверить плательщика e-Fatura
e-Fatura Mükellefleri|e-Invoice taxpayers|Плательщики e-Fatura
Lisans Anahtarı Gir|Enter licence key|Ввести ключ лицензии
Deneme Çıktısı Al|Print test page|Пробная печать
Yazdır|Print|Печать
Yazarkasa Fiş Kopyası|Fiscal receipt copy|Копия фискального чека
yeni|new|новый
porsiyon|portion|порция
kayıt|records|записей
adet|pcs|шт
ad|pc|шт
gün|days|дней
kart tuşu|card key|клавиша карты
reyon (boş)|section (empty)|отдел (пусто)
Acılı|Spicy|Острое
Acısız|Not spicy|Без остроты
Adetli Ürün Barkod Ön Ekleri|Barcode prefixes for piece items|Префиксы штрихкода штучных товаров
Adisyon|Check|Счёт
Adisyon (restoran hesap dökümü)|Check (restaurant bill)|Счёт (ресторан)
Adisyon Birleştir|Merge checks|Объединить счета
Adisyon Dizaynı|Check design|Макет счёта
Adisyon Durumu|Check status|Статус счёта
Adisyon Notu|Check note|Заметка к счёту
adisyonu boş bir masaya al|move the check to an empty table|перенести счёт на свободный стол
Adisyonu İptal Et|Cancel check|Отменить счёт
ADİSYON|CHECK|СЧЁТ
ADİSYON NOTU|CHECK NOTE|ЗАМЕТКА К СЧЁТУ
Adres|Address|Адрес
Adres (mahalle, cadde, no)|Address (district, street, no.)|Адрес (район, улица, дом)
Alt Not|Footer note|Нижняя заметка
Ara Toplam Arttırımı|Subtotal surcharge|Надбавка к подытогу
Ara Toplam İndirimi|Subtotal discount|Скидка на подытог
Arabirim|Interface|Интерфейс
Arabirim Ayarları|Interface settings|Настройки интерфейса
Arabirim lisansı|Interface licence|Лицензия интерфейса
Arabirim Penceresi|Interface window|Окно интерфейса
Bekletmeye Alma Aktif Olsun|Enable hold (suspend)|Разрешить отложенные чеки
Ayar ara|Search settings|Поиск настроек
Az|Rare|Слабо
Az pişmiş|Rare|Слабой прожарки
AÇIK|ON|ВКЛ
Açık|On|Вкл
Açılış|Startup|Запуск
Açılış Mesajı 1|Welcome message 1|Приветствие 1
Açılış Mesajı 2|Welcome message 2|Приветствие 2
Açılış ve Belge|Startup and document|Запуск и документ
Ağırlık (kg)|Weight (kg)|Вес (кг)
Bakiye|Balance|Баланс
BAKİYE|BALANCE|БАЛАНС
Bakım|Maintenance|Обслуживание
Banka Raporları|Bank reports|Банковские отчёты
Banka Uygulaması|Bank application|Банковское приложение
Barkod / PLU|Barcode / PLU|Штрихкод / PLU
Barkod okutun veya ürün seçin|Scan a barcode or pick a product|Сканируйте штрихкод или выберите товар
Barkod okutun, ürün kartına dokunun veya «Ürün ara»ya basın|Scan a barcode, tap a product card or press “Search product”|Сканируйте штрихкод, нажмите карточку товара или «Поиск товара»
Barkod Okuyucu|Barcode scanner|Сканер штрихкода
Barkodsuz Terazide Gramaj Bilgisi Girilebilsin|Allow manual weight entry without barcode scale|Разрешить ввод веса вручную
Bağlan|Connect|Подключить
Bağlan ve Test Et|Connect and test|Подключить и проверить
Bağlantıyı Kes|Disconnect|Отключить
başka masayla birleştir; adisyonun duracağı masayı siz seçin|merge with another table; you choose which table keeps the check|объединить с другим столом; выберите стол, где останется счёт
BEKLETME|HOLD|ОТЛОЖИТЬ
Bekletme Listesinde Belge Var İse Z Raporu Alınamasın|Block Z report while documents are on hold|Запретить Z-отчёт при отложенных документах
BEKLİYOR|WAITING|ОЖИДАЕТ
Belge|Document|Документ
Belge Ayarları|Document settings|Настройки документа
BELGE GÖRÜNTÜLE|VIEW DOCUMENT|ПРОСМОТР ДОКУМЕНТА
Belge İptali|Document void|Отмена документа
Belge İptalinde Açıklama Girilmesin|Do not ask a reason on document void|Не спрашивать причину отмены документа
Belge İşlemleri|Document actions|Операции с документом
belge listesinden|from document list|из списка документов
belge sepette kalır, ödeme yeniden alınır|document stays in cart, payment is taken again|документ остаётся в корзине, оплата принимается заново
BELGE SEÇİMİ|DOCUMENT TYPE|ВЫБОР ДОКУМЕНТА
Belge Tipi|Document type|Тип документа
Belge türü ve belge işlemleri|Document type and actions|Тип документа и операции
Belge ve Ödeme|Document and payment|Документ и оплата
Belge Yazıcıları|Document printers|Принтеры документов
Belgeler|Documents|Документы
Belgeyi Bekletmeye Alma|Put document on hold|Отложить документ
Belgeyi İptal Et|Void document|Отменить документ
Bildirimler|Notifications|Уведомления
Bilgi amaçlı, gün sonunu kapatmaz|For information, does not close the day|Справочно, день не закрывает
bilgi amaçlı, kapatmaz|for information, does not close|справочно, не закрывает
Bir buçuk|One and a half|Полторы
Bir buçuk porsiyon|One and a half portions|Полторы порции
Bozuk Para|Coins|Монеты
Boş|Empty|Пусто
Boş bırakılan grup gösterilmez.|Groups left empty are not shown.|Пустые группы не показываются.
Boş bırakılırsa OblaLin logosu yazılır.|If left empty the OblaLin logo is shown.|Если пусто, показывается логотип OblaLin.
BOŞLUK|SPACE|ПРОБЕЛ
Bu Bilgisayar|This computer|Этот компьютер
Bu bilgisayarda eski lisans kaydı yok.|No old licence record on this computer.|На этом компьютере нет старой лицензии.
Bu Bilgisayarın Cihaz Kodu|Device code of this computer|Код устройства этого компьютера
Bu kasada lisans yok. Yeni satış başlatılamaz; lisans anahtarını girin.|No licence on this register. New sales cannot start; enter the licence key.|На кассе нет лицензии. Новые продажи невозможны; введите ключ лицензии.
Bu müşteriye e-Fatura kesilir|This customer gets an e-Invoice|Этому покупателю выписывается e-Fatura
Bu sürüme geçmek için lütfen OblaLin'ı arayın.|Please call OblaLin to get this version.|Чтобы получить эту версию, позвоните в OblaLin.
Bugünün Belgeleri|Today's documents|Документы за сегодня
Buzlu|With ice|Со льдом
Buzsuz|No ice|Без льда
Bölüm|Area|Зал
Bölüm Ekle|Add area|Добавить зал
Büyük Başlık|Large heading|Крупный заголовок
CANLI|LIVE|РАБОЧИЙ
Cari|Account|Контрагент
Cari Adı|Account name|Имя контрагента
Cari Adı / Ünvan|Account name / title|Имя / наименование
Cari Kodu|Account code|Код контрагента
CARİ|ACCOUNT|КОНТРАГЕНТ
CARİ ADI|ACCOUNT NAME|ИМЯ КОНТРАГЕНТА
CARİ KODU|ACCOUNT CODE|КОД КОНТРАГЕНТА
DENEME|TEST|ТЕСТ
Departman (KDV)|Department (VAT)|Отдел (НДС)
Değişim Fişi|Exchange slip|Чек обмена
Değiştir|Change|Изменить
Dizaynı Kaldır (düz yazıya dön)|Remove design (back to plain text)|Убрать макет (обычный текст)
Dokunmatik Ekranda Tuş Sesi Çalsın|Play key sound on touch screen|Звук клавиш на сенсорном экране
DOSYA|FILE|ФАЙЛ
Dosya doğrulanıyor…|Verifying file…|Проверка файла…
DOSYA SEÇ|CHOOSE FILE|ВЫБРАТЬ ФАЙЛ
Dosya Yolları|File paths|Пути к файлам
Dosyaları Tekrar Oluştur|Recreate files|Создать файлы заново
Doğrula|Verify|Проверить
Duble|Double|Двойная
Durum|Status|Статус
Düzelt|Edit|Исправить
DÜŞÜK|LOW|НИЗКИЙ
e-Arşiv Fiş Limiti (₺)|e-Archive receipt limit (₺)|Лимит чека e-Arşiv (₺)
e-Belge Entegratör|e-Document integrator|Интегратор e-документов
e-Belge Entegratörü|e-Document integrator|Интегратор e-документов
e-Belge Gönderimleri|e-Document submissions|Отправки e-документов
e-Belge Kontör|e-Document credits|Кредиты e-документов
e-Belge Lisansı|e-Document licence|Лицензия e-документов
e-Belge Seçenekleri|e-Document options|Параметры e-документов
e-Fatura / e-Arşiv ayrımı satışta sorgulanır|e-Invoice / e-Archive is decided at sale time|e-Fatura / e-Arşiv определяется при продаже
E-FATURA MÜKELLEFİ|E-INVOICE TAXPAYER|ПЛАТЕЛЬЩИК E-FATURA
e-Fatura Tipi|e-Invoice type|Тип e-Fatura
E-Posta (zorunlu değil)|E-mail (optional)|E-mail (необязательно)
E-Posta|E-mail|E-mail
Ekle|Add|Добавить
Ekranda Kalma Süreleri (saniye)|On-screen durations (seconds)|Время показа (секунды)
En Az Gramaj (tartılı satış)|Minimum weight (weighed sale)|Минимальный вес (весовой товар)
En fazla 8 departman tanımlanabilir|At most 8 departments can be defined|Можно задать не более 8 отделов
En Çok Gramaj (kapasite)|Maximum weight (capacity)|Максимальный вес (предел)
Entegratör|Integrator|Интегратор
Entegratör Firma|Integrator company|Компания-интегратор
Eski Lisans (bu bilgisayara bağlı)|Old licence (tied to this computer)|Старая лицензия (привязана к компьютеру)
EVET|YES|ДА
Evet, Fiş Çıktı|Yes, receipt printed|Да, чек напечатан
Eşleştirme sürüyor|Pairing in progress|Идёт сопряжение
Faks|Fax|Факс
Fark Tutarı|Difference|Разница
Fatura Dizaynı|Invoice design|Макет счёта-фактуры
Fatura Müşterisi|Invoice customer|Покупатель для счёта
Fatura Seri Tanımı|Invoice series|Серия счетов
Fatura Yazıcısı|Invoice printer|Принтер счетов
faturaların listesi|list of invoices|список счетов
Faturalı Satış Şartları|Invoice sale requirements|Условия продажи со счётом
Firma Bilgileri (belge başlığı)|Company details (document header)|Данные фирмы (шапка документа)
Fiyat 1 (₺)|Price 1 (₺)|Цена 1 (₺)
Fiyat 2 (₺)|Price 2 (₺)|Цена 2 (₺)
Fiyat 3 (₺)|Price 3 (₺)|Цена 3 (₺)
Fiyat Değiştir|Change price|Изменить цену
Fiyat Tipleri|Price types|Типы цен
Fiyat ve Puan|Price and points|Цена и баллы
Fiş Dizaynı|Receipt design|Макет чека
Fiş Kopyası|Receipt copy|Копия чека
Fiş Limiti (₺)|Receipt limit (₺)|Лимит чека (₺)
Fiş Limiti Yaklaşma Uyarısı (limitin yüzdesi)|Receipt limit warning (percent of limit)|Предупреждение о лимите чека (% лимита)
Fiş Limitine Yaklaşınca Uyarı Versin|Warn when nearing receipt limit|Предупреждать при приближении к лимиту чека
Fiş Plasiyer Değiştirme|Change receipt salesperson|Сменить продавца чека
Fiş Yazıcısı|Receipt printer|Принтер чеков
Fiş yazıcısına basılır|Printed on the receipt printer|Печатается на принтере чеков
Fotoğraf|Photo|Фото
G. pusulası / irsaliye seri|Expense note / waybill series|Серия расходных / накладных
garson, sipariş ve hesap zamanları|waiter, order and bill times|официант, время заказа и счёта
Gece|Night|Ночь
Gece (koyu lacivert)|Night (dark navy)|Ночь (тёмно-синий)
Geçerli|Valid|Действует
Geçmiş Z raporları|Past Z reports|Прошлые Z-отчёты
Girilmedi|Not entered|Не введено
Giriş|Sign in|Вход
Giriş Ekranı|Login screen|Экран входа
Giriş Ekranı (yazı + fotoğraf)|Login screen (text + photo)|Экран входа (текст + фото)
Grafit|Graphite|Графит
Grafit (antrasit)|Graphite (anthracite)|Графит (антрацит)
Gramajlı Ürün Harici Ondalıklı Miktar Girişine İzin Verilsin|Allow decimal quantity for non-weighed items|Разрешить дробное количество для невесовых товаров
Gramajlı Ürünlerde Aynı Gramaj Miktarı Art Arda Geçebilsin|Allow the same weight twice in a row|Разрешить один и тот же вес подряд
gri: e-Arşiv|grey: e-Archive|серый: e-Arşiv
Grup Kısayolundan Ürün Seçildiğinde Geri Dönmesin|Stay in group after picking a product|Не возвращаться после выбора товара из группы
Gönderici Birim Etiketi (GB)|Sender unit label (GB)|Метка отправителя (GB)
gönderilen / hatalı|sent / failed|отправлено / с ошибкой
GÖNDERİLDİ|SENT|ОТПРАВЛЕНО
gün gün ciro ve KDV|daily turnover and VAT|оборот и НДС по дням
gün sonu, slip tekrarı|end of day, slip reprint|конец дня, повтор слипа
gün sonunda, Z raporundan sonra yeniden sorulur|asked again at end of day, after the Z report|спросит снова в конце дня, после Z-отчёта
Güncelle|Update|Обновить
Güncelleme bitene kadar kasada işlem yapılamaz. Bitince program kendiliğinden yeniden açılır.|The register cannot be used until the update finishes. The program restarts by itself.|До конца обновления касса недоступна. Программа перезапустится сама.
Güncelleme ve destek anlaşmanız yok ya da süresi bitmiş.|You have no update and support agreement, or it has expired.|Договор на обновление и поддержку отсутствует или истёк.
Güncelleme ve destek anlaşması kapsamında ücretsiz güncelleyebilirsiniz.|You can update for free under your update and support agreement.|По договору обновление бесплатно.
GÜNCELLEME YAPILAMADI|UPDATE FAILED|ОБНОВЛЕНИЕ НЕ ВЫПОЛНЕНО
Güncelleme yapılamadı|Update failed|Обновление не выполнено
Hareket Dosyası|Transaction file|Файл операций
Hareketler|Transactions|Операции
Hata Sesi Çalsın (Tanımsız / Hatalı Ürün, Uyarılar)|Play error sound (unknown item, warnings)|Звук ошибки (неизвестный товар, предупреждения)
HATALI|FAILED|ОШИБКА
Havale / EFT Kredi Kodu|Bank transfer credit code|Код оплаты переводом
HAYIR|NO|НЕТ
Hayır, Çıkmadı|No, not printed|Нет, не напечатан
Hazır|Ready|Готово
Hazır Dizayna Dön|Back to default design|Вернуть стандартный макет
Hazır notlar (dokununca eklenir, yeniden dokununca kalkar)|Preset notes (tap to add, tap again to remove)|Готовые заметки (нажмите, чтобы добавить или убрать)
Hediye Çeki Kredi Kodu|Gift voucher credit code|Код оплаты подарочным чеком
Hediye Çeki Tutarının Tamamı Kullanılmıyorsa Uyarı Versin|Warn if a gift voucher is not fully used|Предупреждать, если подарочный чек использован не полностью
Henüz kayıt yok.|No records yet.|Записей пока нет.
Henüz yazdırılmadı|Not printed yet|Ещё не напечатано
Her Adisyon Öncesi Masalar Gelsin (Restoran Modu)|Show tables before each check (restaurant mode)|Показывать столы перед каждым счётом (ресторан)
Her Belgeden Sonra Belge Önizlemesi Gösterilsin|Show document preview after each document|Показывать просмотр после каждого документа
Her Fiş Öncesi Müşteri Seçimi Zorunlu Olsun|Require customer before each receipt|Требовать покупателя перед каждым чеком
Her Fiş Öncesi Para Çekmecesi Açılsın|Open cash drawer before each receipt|Открывать ящик перед каждым чеком
Her Ürün Satışından Önce Plasiyer Kontrolü Yapılsın|Check salesperson before each item|Проверять продавца перед каждым товаром
Hesabı Alan|Bill taken by|Счёт принял
Hesabı Yazdır|Print bill|Печать счёта
Hesabı Yazdıran|Bill printed by|Счёт напечатал
Hesap|Bill|Счёт
Hesap Al|Take payment|Принять оплату
hesap dökümü (mali değeri yok)|bill statement (not a fiscal receipt)|счёт (не фискальный)
Hesap henüz alınmadı|Bill not paid yet|Счёт ещё не оплачен
Hesap Yazdır|Print bill|Печать счёта
Hesap Yazdırılma|Bill printed at|Счёт напечатан
Hızlı Bilişim Bağlantısı|Hızlı Bilişim connection|Подключение Hızlı Bilişim
Hızlı Satış Grupları|Quick sale groups|Группы быстрой продажи
İade (GPS) Yazıcısı|Refund printer|Принтер возвратов
İade Belgelerinde Cari Seçimi Zorunlu Olsun|Require customer on refund documents|Требовать контрагента в возвратах
İade Toplamı|Refund total|Итого возвратов
İki Tarih Arası|Between two dates|Между датами
İki Z Arası|Between two Z reports|Между двумя Z
İl|Province|Область
İlçe|District|Район
İLETİŞİM GÜNLÜĞÜ|COMMUNICATION LOG|ЖУРНАЛ СВЯЗИ
İlk Sipariş|First order|Первый заказ
İndiriliyor…|Downloading…|Загрузка…
İptal|Cancel|Отмена
İptal Edilen Satırları Gösterme|Hide voided lines|Не показывать отменённые строки
İrsaliye Yazıcısı|Waybill printer|Принтер накладных
İstisna Açıklaması|Exemption description|Описание льготы
İstisna Kodu|Exemption code|Код льготы
İyi|Well done|Сильно
İyi pişmiş|Well done|Хорошо прожаренное
İŞLEM|ACTION|ОПЕРАЦИЯ
İŞLEM MENÜSÜ|ACTIONS MENU|МЕНЮ ОПЕРАЦИЙ
Kalan|Remaining|Остаток
Kaldır|Remove|Убрать
KAPALI|OFF|ВЫКЛ
Kapatmak için boş bir yere dokunun|Tap an empty area to close|Нажмите на пустое место, чтобы закрыть
Kapatmak için dokunun|Tap to close|Нажмите, чтобы закрыть
Kargo Firması|Courier|Курьерская служба
Kart Rengi|Card colour|Цвет карточки
Kart Tuşu Renkleri|Card key colours|Цвета клавиш карт
Kasa (cihaz)|Register (device)|Касса (устройство)
Kasa Bağlantısı|Register connection|Связь с кассой
Kasa Bağlantısı Koptuğunda Uyarı Sesi Çalsın|Play warning sound when register disconnects|Звук при потере связи с кассой
Kasa bekleniyor...|Waiting for register...|Ожидание кассы...
Kasa Giriş İşlemi|Cash-in|Внесение
Kasa Kodu|Register code|Код кассы
Kasa Çıkış İşlemi|Cash-out|Изъятие
Kasayı Kapatma|Shut down register|Выключение кассы
Kasiyer|Cashier|Кассир
Kasiyer Hesap Alımı|Cashier settlement|Сдача кассы кассиром
Kasiyerler (şifreler yalnızca rakam)|Cashiers (passwords are digits only)|Кассиры (пароли только из цифр)
KASİYER|CASHIER|КАССИР
kaç kişi? Sayıyı yazıp ENTER|how many guests? Type the number and press ENTER|сколько гостей? Введите число и ENTER
KDV|VAT|НДС
KDV %|VAT %|НДС %
Kilogram|Kilogram|Килограмм
Kimlik Doğrulama|Authentication|Аутентификация
Kişi Sayısı|Guests|Гостей
KİŞİ:|GUESTS:|ГОСТЕЙ:
KLASÖR SEÇ|CHOOSE FOLDER|ВЫБРАТЬ ПАПКУ
klavyeyle yazın|type with keyboard|введите с клавиатуры
Kredi Kartı / Banka|Credit card / bank|Кредитная карта / банк
kredi kodları (Orion kredi tip tanımıyla aynı olmalı)|credit codes (must match the Orion credit types)|коды оплат (как в типах Orion)
Kredi Toplamı|Card total|Итого по картам
KREDİ|CARD|КАРТА
KREDİ MENÜSÜ|CARD MENU|МЕНЮ КАРТ
Kullanıcı Adı|User name|Имя пользователя
Kırmızı uyarı kartı (0: dokunulana kadar)|Red warning card (0: until tapped)|Красная карточка (0: до нажатия)
Kısayol Grubu|Shortcut group|Группа ярлыков
Kısayol Sırası|Shortcut order|Порядок ярлыка
Kısayol ve Reyon Yetkisi|Shortcut and section permission|Право на ярлыки и отделы
Limit Üstünde e-Arşiv Zorunlu|e-Archive required above limit|Сверх лимита обязателен e-Arşiv
Lisans|Licence|Лицензия
Lisans Bilgileri|Licence details|Сведения о лицензии
listeye kalıcı olarak eklenir|added to the list permanently|добавляется в список навсегда
Mali Bellek Raporu|Fiscal memory report|Отчёт фискальной памяти
MARKET|MARKET|МАГАЗИН
Masa|Table|Стол
Masa Değişikliği|Table change|Смена стола
Masa Ekle|Add table|Добавить стол
masa planına dön|back to table plan|к плану столов
Masa Taşı|Move table|Перенести стол
Masasız|No table|Без стола
Masasız Satış|Sale without table|Продажа без стола
Mağaza|Store|Магазин
Merkez Program (Manager) Yolu|Head-office program (Manager) path|Путь к программе офиса (Manager)
Miktar|Quantity|Количество
Miktar Arttırma İşlemi|Increase quantity|Увеличение количества
Miktar Azaltma İşlemi|Decrease quantity|Уменьшение количества
MİKTAR|QTY|КОЛ-ВО
MİKTAR İPTAL|QTY VOID|ОТМЕНА КОЛ-ВА
MÜKELLEF LİSTESİ YOK|NO TAXPAYER LIST|НЕТ СПИСКА ПЛАТЕЛЬЩИКОВ
Müşteri Arama|Customer search|Поиск покупателя
Müşteri Ekranında|On customer display|На экране покупателя
müşteri gerekir|customer required|нужен покупатель
Müşteri Kartı Manuel Giriş|Manual customer card entry|Ручной ввод карты покупателя
Müşteri Seç|Choose customer|Выбрать покупателя
Müşteri Seçimi|Customer selection|Выбор покупателя
Müşteri ve Plasiyer|Customer and salesperson|Покупатель и продавец
Müşteriyi Kaldır|Remove customer|Убрать покупателя
Nakit Sayımı|Cash count|Пересчёт наличных
Nakit Toplam|Cash total|Итого наличных
NO|NO|№
Not|Note|Заметка
Notu Sil|Delete note|Удалить заметку
Onay: ENTER|Confirm: ENTER|Подтвердить: ENTER
Orion Klasörleri|Orion folders|Папки Orion
Orion Verilerini Otomatik Al (MESAJ dosyası izlenir)|Import Orion data automatically (watches the MESAJ file)|Автоимпорт данных Orion (следит за файлом MESAJ)
Orta|Medium|Средне
Orta pişmiş|Medium|Средней прожарки
Ortam|Environment|Среда
Paket|Takeaway|С собой
Para Çekmecesi|Cash drawer|Денежный ящик
Para Üstü Kartı|Change card|Карточка сдачи
Para Üstü Yazısı|Change text|Текст сдачи
Parametreler|Parameters|Параметры
Parola|Password|Пароль
Pencere kenarı|Window side|У окна
PERAKENDE MÜŞTERİ|RETAIL CUSTOMER|РОЗНИЧНЫЙ ПОКУПАТЕЛЬ
Plasiyer Seçimi|Salesperson selection|Выбор продавца
Plasiyerler (her satıra bir isim)|Salespeople (one name per line)|Продавцы (по одному в строке)
Porsiyon Seçin|Choose portion|Выберите порцию
PORSİYON|PORTION|ПОРЦИЯ
Port Ayarı|Port setting|Настройка порта
POS İşlemleri|POS operations|Операции POS
POS Programı (exe)|POS program (exe)|Программа POS (exe)
PROGRAM GÜNCELLENİYOR|PROGRAM IS UPDATING|ПРОГРАММА ОБНОВЛЯЕТСЯ
program indirilir, kendini yeniler ve yeniden açılır (1–3 dakika)|the program downloads, updates itself and restarts (1–3 minutes)|программа скачается, обновится и перезапустится (1–3 минуты)
Program Lisansı (çevrimiçi)|Program licence (online)|Лицензия программы (онлайн)
Program Seslerinin Seviyesi (tuş, ödeme, hata)|Program sound level (keys, payment, error)|Громкость звуков (клавиши, оплата, ошибка)
Program Z Raporu (ÖKC'siz)|Program Z report (no fiscal device)|Z-отчёт программы (без ККМ)
program şimdiki sürümüyle çalışmaya devam eder|the program keeps running on its current version|программа продолжит работать на текущей версии
Programdan Çıkış|Exit program|Выход из программы
Programı Tekrar Başlatma|Restart program|Перезапуск программы
Programı şimdi güncellemek istiyor musunuz?|Do you want to update the program now?|Обновить программу сейчас?
Promosyonlu Ürünler|Promotional items|Товары по акции
Puan|Points|Баллы
Puan Harcama Kredi Kodu|Points spend credit code|Код оплаты баллами
QR Menü|QR menu|QR-меню
QR Menü Sunucu Adresi|QR menu server address|Адрес сервера QR-меню
RAPOR|REPORT|ОТЧЁТ
RAPOR MENÜSÜ|REPORTS MENU|МЕНЮ ОТЧЁТОВ
Rapor Yazıcısı|Report printer|Принтер отчётов
Reklamlar|Ads|Реклама
renksiz: vergi / TC no yok|no colour: no tax / ID number|без цвета: нет ИНН / ID
Resim|Image|Изображение
Resim Klasörü|Image folder|Папка изображений
Restoran|Restaurant|Ресторан
SALON|HALL|ЗАЛ
BAHÇE|GARDEN|САД
BALKON|BALCONY|БАЛКОН
Sarı Uyarı Kartı|Yellow warning card|Жёлтая карточка
Sarımsaksız|No garlic|Без чеснока
Satış Adetleri Raporu|Sales quantity report|Отчёт по количеству продаж
Satış Ekranı|Sale screen|Экран продажи
satış kaydedilir, yeniden ödeme alınmaz|sale is saved, no second payment|продажа сохраняется, повторной оплаты нет
Satış Sonrası Tutar|Amount after sale|Сумма после продажи
Satış Sırasında Döviz Tutarı Gösterilsin|Show foreign currency amount during sale|Показывать сумму в валюте при продаже
Satış Sırasında Miktar Birleştirme Yapılsın|Merge quantities of the same item|Объединять количество одинаковых товаров
sayım ve kasa teslim föyü|count and cash handover sheet|пересчёт и акт сдачи кассы
Sepet boş|Cart is empty|Корзина пуста
Seri|Series|Серия
Seri Tanımı|Series setup|Настройка серий
Servis adresi (boş = varsayılan)|Service address (empty = default)|Адрес сервиса (пусто = по умолчанию)
Ses Seviyesi|Volume|Громкость
Sesler|Sounds|Звуки
seçili ürüne|for the selected item|для выбранного товара
seçili ürüne: tuş takımından girip ENTER'a basın|for the selected item: type on the keypad and press ENTER|для выбранного товара: введите и нажмите ENTER
Seçilmedi|Not selected|Не выбрано
Sicil No|Serial no.|Заводской №
Sipariş|Order|Заказ
Sipariş Ekle / Düzelt|Add / edit order|Добавить / изменить заказ
Siparişi Alan|Order taken by|Заказ принял
Son Belgeyi Göster|Show last document|Показать последний документ
Son Sipariş|Last order|Последний заказ
Sonra gelsin|Serve later|Подать позже
Sorgu Komutu|Query command|Команда запроса
Sorgula|Look up|Проверить
Soğansız|No onion|Без лука
Soğuk|Cold|Холодное
Soğuk olsun|Serve cold|Подать холодным
SQL kullanıcısı|SQL user|Пользователь SQL
SQL Server Bağlantısı|SQL Server connection|Подключение к SQL Server
Stok Adı|Item name|Название товара
Sunucu|Server|Сервер
Sürüm:|Version:|Версия:
Sıcak|Hot|Горячее
Sıcak olsun|Serve hot|Подать горячим
Sıfır Fiyatlı Ürün Satışı|Sell zero-priced item|Продажа товара с нулевой ценой
Sıfır Tutarlı Belge Kapatılmasın|Do not close zero-total documents|Не закрывать документы с нулевой суммой
Tanıtım Modu (müşteriye gösterim)|Demo mode (for showing customers)|Демо-режим (для показа)
Tarih|Date|Дата
Tarih aralığındaki Z'leri yazdır|Print Z reports in date range|Печать Z за период
TARİH|DATE|ДАТА
Tartılı Ürün Barkod Ön Ekleri|Barcode prefixes for weighed items|Префиксы штрихкода весовых товаров
Tartılı Ürünlerin Miktarı Elle Girilebilsin|Allow manual quantity for weighed items|Разрешить ручной ввод веса
Tasarımcı (FastReport Designer, ücretsiz)|Designer (FastReport Designer, free)|Дизайнер (FastReport Designer, бесплатно)
TC Kimlik No (11 hane)|National ID no. (11 digits)|Личный номер (11 цифр)
Tek|Single|Одна
Tekrar Tuşu|Repeat key|Клавиша повтора
TELEFON|PHONE|ТЕЛЕФОН
TEMEL FATURA|BASIC INVOICE|БАЗОВЫЙ СЧЁТ
TİCARİ FATURA|COMMERCIAL INVOICE|КОММЕРЧЕСКИЙ СЧЁТ
Terazi Barkodları|Scale barcodes|Штрихкоды весов
Terazi Bağlantısı (gramaj ekranı)|Scale connection (weight display)|Подключение весов (экран веса)
Terazi Log Dosyası Oluşmasın|Do not create scale log file|Не создавать журнал весов
Terazi Seçenekleri|Scale options|Параметры весов
Terazi Tipi|Scale type|Тип весов
Teraziden Bilgileri Sürekli Gönderim Modunda Al|Read scale in continuous mode|Читать весы в непрерывном режиме
Termal Yazdır|Thermal print|Термопечать
Tip|Type|Тип
TİP|TYPE|ТИП
Toplam|Total|Итого
TSM Bağlan ve Test Et|TSM connect and test|TSM: подключить и проверить
TSM üzerinden|via TSM|через TSM
Tuzsuz|No salt|Без соли
Tuş Takımı|Keypad|Клавиатура
Tüm Belgeler|All documents|Все документы
Tümünü Gönder|Send all|Отправить все
Tür|Kind|Вид
Uyarı Sınırları (%)|Warning thresholds (%)|Пороги предупреждений (%)
Uyarılar|Warnings|Предупреждения
Uzak Destek (exe)|Remote support (exe)|Удалённая поддержка (exe)
var, belge bu dizaynla basılır|exists, documents print with this design|есть, документ печатается этим макетом
Varsayılan|Default|По умолчанию
Varsayılan Belge|Default document|Документ по умолчанию
Vazgeç: C / ESC|Cancel: C / ESC|Отмена: C / ESC
Veresiye / Açık Ödeme Kredi Kodu|On-account credit code|Код оплаты в долг
Vergi Dairesi|Tax office|Налоговая
Vergi No (10 hane)|Tax no. (10 digits)|ИНН (10 цифр)
Veritabanı|Database|База данных
Veritabanı Dolmak Üzereyken Uyarı Versin|Warn when database is almost full|Предупреждать о заполнении базы
Veritabanı Doluluk Uyarısı|Database fullness warning|Предупреждение о заполнении базы
Windows Açılışında Programı Başlat|Start program with Windows|Запускать программу с Windows
Windows Görev Çubuğunu Gizle|Hide Windows taskbar|Скрыть панель задач Windows
Windows Oturumu|Windows sign-in|Вход Windows
Windows varsayılan yazıcısı|Windows default printer|Принтер Windows по умолчанию
X Raporu Al|Take X report|Снять X-отчёт
Yarım|Half|Половина
Yarım porsiyon|Half portion|Полпорции
Çeyrek|Quarter|Четверть
Yazarkasa|Fiscal register|ККМ
yazarkasa + program gün sonu|fiscal register + program end of day|ККМ + конец дня программы
Yazarkasa Bağlantısı (GMP3 / TSM)|Fiscal register connection (GMP3 / TSM)|Связь с ККМ (GMP3 / TSM)
Yazarkasa bu fişi yazdırdı mı?|Did the fiscal register print this receipt?|ККМ напечатала этот чек?
Yazarkasadan Yazdır|Print on fiscal register|Печать на ККМ
yazdır / kopyala|print / copy|печать / копия
Yemek Kartı Kredi Kodu|Meal card credit code|Код оплаты картой питания
Yemekle gelsin|Serve with the meal|Подать с едой
Yeni sürüm indiriliyor. Lütfen bekleyin.|Downloading the new version. Please wait.|Загружается новая версия. Подождите.
Yeniden Bağlan|Reconnect|Переподключить
Yenile|Refresh|Обновить
YENİ SÜRÜM HAZIR|NEW VERSION AVAILABLE|ДОСТУПНА НОВАЯ ВЕРСИЯ
Yetki Tipi|Permission type|Тип прав
yetki ve açıklama istenir|permission and reason required|нужны право и причина
Yetkiler (seçili tip için)|Permissions (for selected type)|Права (для выбранного типа)
yeşil: e-Fatura mükellefi|green: e-Invoice taxpayer|зелёный: плательщик e-Fatura
Yok|None|Нет
Yuvarlama İşlemi|Rounding|Округление
Yuvarlama Sınırı (₺)|Rounding limit (₺)|Предел округления (₺)
Yuvarlama sınırı 0 ise kuruşlar sınırsız yuvarlanabilir.|If the rounding limit is 0, cents can be rounded without limit.|Если предел 0, копейки округляются без ограничения.
YÖNETİCİ|MANAGER|АДМИНИСТРАТОР
YÜKSEK|HIGH|ВЫСОКИЙ
Z alınmamış kart işlemleri|Card transactions without Z|Операции по картам без Z
Z Kopyası|Z copy|Копия Z
Z numarasına göre|By Z number|По номеру Z
Çalışma Modu|Working mode|Режим работы
Çekmece Aç Tuşunda Para Sesi Çalsın (Çılınk)|Play coin sound on Open Drawer|Звук монет при открытии ящика
Ödeme Alındı Sesi Çalsın (Fiş Kesilince)|Play payment sound (when receipt closes)|Звук оплаты (при закрытии чека)
ödeme ekranı|payment screen|экран оплаты
Ödeme Toplamı|Payment total|Итого оплат
Ödemede Onay Sorsun (çift basış)|Confirm payment (double press)|Подтверждать оплату (двойное нажатие)
ÖKC + program gün sonu|Fiscal register + program end of day|ККМ + конец дня программы
ÖKC Bağlantı Yolu|Fiscal register connection type|Способ связи с ККМ
ÖKC mali fiş|Fiscal receipt|Фискальный чек
ÖKC Modeli|Fiscal register model|Модель ККМ
ÖKC simülatörü|Fiscal register simulator|Симулятор ККМ
ÖKC Z'si cihazdan alındıysa|If the device Z was taken on the device|Если Z снят на самой ККМ
ÖKC'ye gider|Sent to fiscal register|Передаётся в ККМ
ÖKC'ye gönderilmez|Not sent to fiscal register|Не передаётся в ККМ
Önceki Fiş Yarım Kaldı|Previous receipt was interrupted|Предыдущий чек прерван
Özel|Custom|Свой
Özet|Summary|Сводка
Ürün ara|Search product|Поиск товара
Ürün Arttırımı|Item surcharge|Надбавка на товар
ürün bazında|by item|по товарам
Ürün Bilgisi Değişiminde QR Menü Güncellensin|Update QR menu when item data changes|Обновлять QR-меню при изменении товара
Ürün Bulunamadıysa Ekranda Uyarı Gösterilsin|Show warning when item is not found|Показывать предупреждение, если товар не найден
ürün ekle, çıkar, not yaz|add or remove items, write notes|добавить, убрать товар, заметка
Ürün Grupları (kategori sekmeleri)|Product groups (category tabs)|Группы товаров (вкладки)
Ürün İndirimi|Item discount|Скидка на товар
Ürün İptali|Item void|Отмена товара
Ürün Kısayolu ve Reyon Adı Değiştirmek İçin Yönetici Şifresi İstensin|Require manager password to change shortcuts and section names|Требовать пароль администратора для ярлыков и названий отделов
ÜRÜN NOTU|ITEM NOTE|ЗАМЕТКА К ТОВАРУ
Ürün Plasiyer Değiştirme|Change item salesperson|Сменить продавца товара
Ürün Resimleri|Product images|Изображения товаров
Şekersiz|No sugar|Без сахара
Şifre|Password|Пароль
Şimdi Güncelle|Update now|Обновить сейчас
ürün daha|more items|ещё товаров
Kayıt yok|No records|Нет записей
Hoş geldiniz|Welcome|Добро пожаловать
Yarım kalan belge geri yüklendi|Unfinished document restored|Незавершённый документ восстановлен
Kasiyer Seçin|Choose cashier|Выберите кассира
Hatalı şifre|Wrong password|Неверный пароль
Şifre girin|Enter password|Введите пароль
Deneme Çıktısı|Test print|Пробная печать
Boş Masalar|Free tables|Свободные столы
Dolu Masalar|Occupied tables|Занятые столы
Masa Planı|Table plan|План столов
Yeni Sipariş|New order|Новый заказ
KİŞİ|GUESTS|ГОСТИ
MÜŞTERİ VE ÇEKLER|CUSTOMERS AND VOUCHERS|ПОКУПАТЕЛИ И ЧЕКИ
kasaya para ekle|add cash to register|внести наличные
kasadan para al|take cash out|изъять наличные
veresiye tahsilatı|collect customer debt|приём долга
masraf / tedarikçi|expense / supplier|расход / поставщик
servis personeli girişi|service staff sign-in|вход сервисного персонала
servis modu AÇIK|service mode ON|сервисный режим ВКЛ
gör / kullan|view / use|просмотр / использование
son belge için|for the last document|для последнего документа
stok kartları, kısayollar|stock cards, shortcuts|карточки товаров, ярлыки
cari kartlar|customer cards|карточки покупателей
stok sayımı|stock count|инвентаризация
belge tipi: iade|document type: refund|тип документа: возврат
kuruşları indirim yap|discount the cents|округлить копейки скидкой
şifreyle aç|unlock with password|разблокировать паролем
bilgisayarı kapatır|shuts down the computer|выключает компьютер
Tekrar basın|Press again|Нажмите ещё раз
Telefondaki 6 haneli kodu yazın|Enter the 6-digit code from the phone|Введите 6-значный код с телефона
Doğrulanıyor…|Verifying…|Проверка…
Kaydet|Save|Сохранить
Vazgeç|Cancel|Отмена
Seç|Select|Выбрать
Düzenle|Edit|Изменить
Göster|Show|Показать
Sepete Ekle|Add to cart|В корзину
Dışa aktar|Export|Экспорт
Çevrimiçi|Online|В сети
Çevrimdışı · veritabanı yok|Offline · no database|Нет связи · нет базы
KASA BAĞLI|REGISTER CONNECTED|ККМ ПОДКЛЮЧЕНА
KASAYA BAĞLANIYOR|CONNECTING TO REGISTER|ПОДКЛЮЧЕНИЕ К ККМ
BAĞLANTI YOK!|NO CONNECTION!|НЕТ СВЯЗИ!
Kasiyer: |Cashier: |Кассир: 
Versiyon: |Version: |Версия: 
Kasa bağlı|Register connected|ККМ подключена
Bağlantı yok|No connection|Нет связи
Bağlantı sağlanıyor…|Connecting…|Подключение…
Dokunun: yeniden bağlan|Tap: reconnect|Нажмите: переподключить
Kasa · simülatör|Register · simulator|ККМ · симулятор
deneme modu|test mode|тестовый режим
TERAZİ · SABİT|SCALE · STABLE|ВЕСЫ · СТАБИЛЬНО
TERAZİ · BEKLENİYOR|SCALE · SETTLING|ВЕСЫ · ОЖИДАНИЕ
TERAZİ BAĞLI DEĞİL|SCALE NOT CONNECTED|ВЕСЫ НЕ ПОДКЛЮЧЕНЫ
KASA BAĞLANTISI YOK|REGISTER NOT CONNECTED|НЕТ СВЯЗИ С ККМ
Satış durduruldu: barkod ve ürün girişi kapalı.|Sales stopped: barcode and item entry disabled.|Продажа остановлена: ввод и сканер отключены.
Bağlantı kurulunca satış kendiliğinden devam eder.|Sales resume automatically when the connection is back.|Продажа продолжится автоматически после подключения.
İşlemler ve Raporlar menüleri açık  ·  Ayrıntı için dokunun|Operations and Reports stay available  ·  Tap for details|Меню Операции и Отчёты доступны  ·  Нажмите для подробностей
Gün Sonu|End of day|Конец дня
X raporu|X report|X-отчёт
Z raporu|Z report|Z-отчёт
Z Raporu Al|Take Z report|Снять Z-отчёт
Z Raporu Tekrarı|Z report reprint|Повтор Z-отчёта
Z Raporu İşlemi|Z report by date|Z-отчёты за период
Kasiyer Hesap Alım|Cashier count|Сдача кассы
Satış|Sales|Продажи
Satış Adetleri|Sales quantities|Количество продаж
Aylık Mali Rapor|Monthly fiscal report|Месячный фискальный отчёт
Hareket dosyası (CSV)|Transaction file (CSV)|Файл движений (CSV)
Belge listesi|Receipt list|Список чеков
Diğer|Other|Прочее
POS cihazı gün sonu|Card terminal end of day|Закрытие дня терминала
e-Arşiv dosyası|e-Archive file|Файл e-архива
POS Z raporu tekrarı|Card terminal Z reprint|Повтор Z терминала
Promosyonlu ürünler raporu|Promotion items report|Отчёт по акциям
Kasa|Register|Касса
Kasa Girişi|Cash in|Внесение
Kasa Çıkışı|Cash out|Изъятие
Tahsilat|Collection|Приём долга
Ödeme|Payment|Выплата
Çekmece Aç|Open drawer|Открыть ящик
Aşağı Yuvarlama|Round down|Округлить вниз
Müşteri ve çekler|Customers and vouchers|Покупатели и купоны
Hediye Çeki Oluştur|Create gift voucher|Создать подарочный купон
Hediye Çeki Kullan|Use gift voucher|Использовать купон
Alışveriş Çekleri|Shopping vouchers|Купоны
Puan Harcama|Spend points|Списать баллы
Puan Transferi|Transfer points|Перенос баллов
Hediye Değişim Kartı|Gift exchange card|Карта обмена
Plasiyer Seç|Select salesperson|Выбрать продавца
Yönetim|Management|Управление
Ürünler|Products|Товары
Müşteriler|Customers|Покупатели
Sayım|Stock count|Инвентаризация
İade İşlemi|Return|Возврат
Merkez program|Head office program|Центральная программа
Ayarlar|Settings|Настройки
Servis Menüsü|Service menu|Сервисное меню
Müşteri Ekranı|Customer display|Дисплей покупателя
Oturum|Session|Сеанс
Tuş Kilidi|Key lock|Блокировка
Kasiyer Çıkışı|Cashier logout|Выход кассира
Uzak Destek|Remote support|Удалённая помощь
POS programı|POS program|POS-программа
Programı Yeniden Başlat|Restart program|Перезапуск программы
Programdan Çık|Exit program|Выход из программы
Kasayı Kapat|Shut down register|Выключить кассу
Şifreler|Passwords|Пароли
Aktif Kasiyer Şifre Değiştirme|Change cashier password|Смена пароля кассира
Servis şifresi değiştirme|Change service password|Смена сервисного пароля
Diğer işlemler|Other operations|Другие операции
e-Fatura Carilerini Güncelle|Update e-invoice customers|Обновить e-счёт клиентов
Bekletilen belgeleri temizle|Clear held receipts|Очистить отложенные
Güncel Versiyonu İndir|Download latest version|Скачать новую версию
Stok bilgilerini sil|Delete stock data|Удалить товары
Cari bilgilerini sil|Delete customer data|Удалить клиентов
Promosyon bilgilerini sil|Delete promotion data|Удалить акции
Veri Tabanı Log Silme ve Yedekleme|Database log cleanup and backup|Очистка журнала и резервная копия
Veri Tabanı Hızlandırma|Database optimization|Оптимизация базы
Cihaz ve Program|Device and program|Устройство и программа
ÖKC Bağlantı Testi|Fiscal device test|Тест ККМ
Kasa Bağlantısını Yenile|Reconnect register|Переподключить ККМ
Terazi Testi|Scale test|Тест весов
Yazıcı Testi|Printer test|Тест принтера
Genel|General|Общие
Kasa ve Cihaz|Register and devices|Касса и устройства
Seçenekler|Options|Параметры
Yetkiler|Permissions|Права
Yetkiler ve kasiyerler|Permissions and cashiers|Права и кассиры
Departmanlar|Departments|Отделы
Firma ve e-Belge|Company and e-Documents|Компания и e-документы
Firma Bilgileri|Company info|Данные компании
Servis|Service|Сервис
Servis işlemleri|Service operations|Сервисные операции
Renk ve Dizayn|Colors and design|Цвета и дизайн
Entegrasyon|Integration|Интеграция
Stok Listesi|Stock list|Список товаров
Bu Kasa|This register|Эта касса
Kullanım|Handedness|Рука
Tema|Theme|Тема
Arayüz Ölçeği|Interface scale|Масштаб
Dil - Language|Dil - Language|Dil - Language
Yazarkasa (ÖKC)|Fiscal device|Фискальное устройство
Terazi|Scale|Весы
Kart tuşları|Card keys|Кнопки карт
Reyon Renkleri|Department colors|Цвета отделов
Menü Tuşu Renkleri|Menu key colors|Цвета кнопок
Dizayn Dosyası|Design file|Файл дизайна
⇪  Dizayn aktar|⇪  Export design|⇪  Экспорт дизайна
⇩  Dizayn al|⇩  Import design|⇩  Импорт дизайна
Ürün Kısayol Resimleri|Product shortcut images|Изображения товаров
Harici Programlar|External programs|Внешние программы
Yazıcılar|Printers|Принтеры
Klasörler|Folders|Папки
Diğer Cihazlar|Other devices|Другие устройства
Sağ el · ödeme sağda|Right hand · payment right|Правая рука · оплата справа
Sol el · ödeme solda|Left hand · payment left|Левая рука · оплата слева
Simülatör|Simulator|Симулятор
Model|Model|Модель
ÖKC IP|Register IP|IP ККМ
ÖKC Port|Register port|Порт ККМ
Bilgisayar IP|Computer IP|IP компьютера
Uygulama No|Application no.|Номер приложения
Kasiyer No|Cashier no.|Номер кассира
Kasiyer Şifresi|Cashier password|Пароль кассира
Fatura Slip|Invoice slip|Слип счёта
Fatura Yazdırma Tipi|Invoice print type|Тип печати счёта
Arabirim IP|Interface IP|IP интерфейса
Arabirim Port|Interface port|Порт интерфейса
Arabirim Programı|Interface program|Программа интерфейса
ayarlar kaydedilir, yazarkasaya bağlanılır|settings are saved, then the register connects|настройки сохраняются, затем подключается касса
Kasa Bağlantı Paneli|Register connection panel|Панель связи с кассой
durum, eşleştirme|status, pairing|состояние, сопряжение
TSM IP 1|TSM IP 1|TSM IP 1
TSM IP 2|TSM IP 2|TSM IP 2
TSM Port|TSM port|Порт TSM
Port|Port|Порт
1 Puanın TL Karşılığı|Value of 1 point (TL)|Стоимость 1 балла (TL)
Puan Oranı (%)|Point rate (%)|Процент баллов (%)
Tip Adı|Type name|Название типа
Tüm Yetkiler|All permissions|Все права
giriş ve kontör|login and credits|вход и кредиты
Firma Bilgilerini Getir|Fetch company info|Получить данные компании
entegratördeki hesaptan|from the integrator account|из учётной записи интегратора
vergi / TC kimlik no|tax / ID no.|ИНН / номер удостоверения
Vergi / TC Kimlik No|Tax / ID no.|ИНН / номер удостоверения
SecretKey ile Şifrele|Encrypt with SecretKey|Зашифровать через SecretKey
kullanıcı adı ve parola|user name and password|имя пользователя и пароль
Şifrele|Encrypt|Зашифровать
Ünvan|Company title|Наименование
Vergi No|Tax no.|ИНН
Mersis No|Mersis no.|Номер Mersis
Web Adresi|Web address|Веб-адрес
Bina No|Building no.|Номер дома
Posta Kodu|Postal code|Почтовый индекс
Gider Pusulası Seri|Expense voucher series|Серия расходной квитанции
Fatura Sıra No|Invoice sequence no.|Порядковый номер счёта
e-Arşiv Sıra No|e-Archive sequence no.|Порядковый номер e-Archive
Gider Pusulası Sıra No|Expense voucher sequence no.|Порядковый номер расходной квитанции
Klasik|Classic|Классическая
Kapla|Fill|Заполнить
Üstte|On top|Сверху
Disari klasörüne|to the Disari folder|в папку Disari
Disari klasöründen|from the Disari folder|из папки Disari
kaydedince boşaltılır|cleared on save|очищаются при сохранении
bekleyen belge yok|no held documents|нет отложенных документов
tüm stok kartları|all stock cards|все карточки товаров
tüm cari kartlar|all account cards|все карточки клиентов
Eski satışları arşivle|Archive old sales|Архивировать старые продажи
tarihten önceki fişler|receipts before a date|чеки до даты
Bu kasanın satışlarını sil|Delete this register's sales|Удалить продажи этой кассы
Eski yedekleri sil|Delete old backups|Удалить старые копии
en yeni 7 yedek kalır|the newest 7 backups stay|остаются 7 последних копий
e-Belge kayıtlarını temizle|Clear e-Document records|Очистить записи e-документов
SILINEN_ klasörüne taşınır|moved to a SILINEN_ folder|перемещаются в папку SILINEN_
Bu tarihten önceki fişler|Receipts before this date|Чеки до этой даты
Arşivle|Archive|Архивировать
Yeni Şifre|New password|Новый пароль
Yeni Şifre (tekrar)|New password (again)|Новый пароль (повтор)
Lisans anahtarı|Licence key|Ключ лицензии
Oto|Auto|Авто
Kasiyer girişi|Cashier login|Вход кассира
Şifrenizi girin|Enter your password|Введите пароль
Yetkili Şifresi|Supervisor password|Пароль администратора
Servis Şifresi|Service password|Сервисный пароль
Yönetici Şifresi|Manager password|Пароль администратора
Servis Girişi|Service sign-in|Сервисный вход
Ürün|Product|Товар
Barkod|Barcode|Штрихкод
Stok|Stock|Остаток
Birim|Unit|Ед.
Ara... (ad, kod, barkod)|Search... (name, code, barcode)|Поиск... (название, код, штрихкод)
";
}
