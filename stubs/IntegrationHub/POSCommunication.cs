// Stand-in for Token/Beko's IntegrationHub.dll, which the till's Token driver (src/Okc/TokenGercek.cs) loads by
// reflection from OKC/TOKEN. The real library reaches the register over USB; this one plays the register and keeps
// its state in memory: the sections (departments) with their tax rates, receipt and Z numbers. A basket is checked
// the way the register checks it (sections and tax, line amounts, discounts, payment total) and its result comes
// back through the serial-in callback (type 3), as the register answers. sendBasket returns 0 when the basket was
// accepted for processing. Only the members the driver calls are here.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace IntegrationHub
{
    public class POSCommunication
    {
        static readonly Dictionary<string, POSCommunication> ornekler = new Dictionary<string, POSCommunication>();
        readonly object kilit = new object();
        Action<bool, string> durumGeri;
        Action<int, string> seriGeri;
        bool bagli;
        int fisNo, zNo = 1;
        const string MaliNo = "TK0000000001";
        readonly Dictionary<int, int> kisim = new Dictionary<int, int>   // kısım → vergi (yüzde ×100)
        { [1] = 100, [2] = 2000, [3] = 1000, [4] = 2000, [5] = 1000, [6] = 0, [7] = 0, [8] = 2000 };

        POSCommunication() { }

        public static POSCommunication getInstance(string appName)
        {
            lock (ornekler)
            {
                if (!ornekler.TryGetValue(appName ?? "", out var o)) ornekler[appName ?? ""] = o = new POSCommunication();
                return o;
            }
        }

        /// <summary>Cihaz USB'den bağlanınca (burada hemen) durum bildirilir.</summary>
        public void setDeviceStateCallback(Action<bool, string> callback)
        {
            durumGeri = callback;
            Task.Run(() => { Thread.Sleep(10); lock (kilit) bagli = true; durumGeri?.Invoke(true, MaliNo); });
        }

        public void setSerialInCallback(Action<int, string> callback) { seriGeri = callback; }

        public int getActiveDeviceIndex() => 0;

        public string getFiscalInfo()
        {
            lock (kilit)
                return JsonSerializer.Serialize(new Dictionary<string, object>
                {
                    ["rCode"] = bagli ? 0 : 1, ["fiscalId"] = MaliNo, ["openReceiptNo"] = fisNo + 1, ["zNo"] = zNo,
                    ["sectionCount"] = kisim.Count,
                    ["sections"] = kisim.OrderBy(k => k.Key).Select(k => new Dictionary<string, object> { ["sectionNo"] = k.Key, ["name"] = "KISIM " + k.Key, ["taxPercent"] = k.Value }).ToList()
                });
        }

        /// <summary>Ödemeler sepetin içinde gelir; ayrı ödeme gönderimi kabul edilmez.</summary>
        public int sendPayment(string json) => 1;

        public int sendBasket(string json)
        {
            string id, hata = "";
            int belgeTipi;
            long toplam = 0, odenen = 0;
            lock (kilit)
            {
                if (!bagli) return 2;
                try
                {
                    using (var d = JsonDocument.Parse(json))
                    {
                        var r = d.RootElement;
                        id = r.GetProperty("basketID").GetString() ?? "";
                        belgeTipi = r.GetProperty("documentType").GetInt32();
                        if (belgeTipi != 0 && (belgeTipi < 9005 || belgeTipi > 9007)) hata = "BELGE TIPI GECERSIZ";
                        if (belgeTipi != 0)
                        {
                            var vkn = r.TryGetProperty("customerInfo", out var ci) && ci.TryGetProperty("taxID", out var v) ? v.GetString() ?? "" : "";
                            if (vkn.Length != 10 && vkn.Length != 11) hata = "VERGI NO GECERSIZ";
                            if (!r.TryGetProperty("infoReceiptInfo", out var ii) || !ii.TryGetProperty("serialNo", out _)) hata = "BELGE SERI NO YOK";
                        }
                        foreach (var it in r.GetProperty("items").EnumerateArray())
                        {
                            long fiyat = it.GetProperty("price").GetInt64(), miktar = it.GetProperty("quantity").GetInt64();
                            int s = it.GetProperty("sectionNo").GetInt32();
                            if (string.IsNullOrWhiteSpace(it.GetProperty("name").GetString()) || fiyat <= 0 || miktar <= 0) hata = "URUN GECERSIZ";
                            if (!kisim.TryGetValue(s, out var vergi) || it.GetProperty("taxPercent").GetInt32() != vergi) hata = "KISIM " + s + " VERGI UYUSMUYOR";
                            long tutar = (long)Math.Round(fiyat * miktar / 1000m, MidpointRounding.AwayFromZero);
                            if (it.TryGetProperty("adjust", out var a))
                            {
                                long ind = a.GetProperty("totalValue").GetInt64();
                                if (a.GetProperty("discountOrSurcharge").GetInt32() != 0 || ind <= 0 || ind >= tutar) hata = "URUN INDIRIMI GECERSIZ";
                                else tutar -= ind;
                            }
                            toplam += tutar;
                        }
                        if (toplam == 0) hata = "SEPET BOS";
                        if (r.TryGetProperty("adjust", out var sa))
                        {
                            long ind = sa.GetProperty("value").GetInt64();
                            if (ind <= 0 || ind >= toplam) hata = "SEPET INDIRIMI GECERSIZ";
                            else toplam -= ind;
                        }
                        foreach (var p in r.GetProperty("paymentItems").EnumerateArray())
                        {
                            long t = p.GetProperty("amount").GetInt64();
                            if (t <= 0) hata = "ODEME GECERSIZ";
                            odenen += t;
                        }
                        if (hata.Length == 0 && odenen != toplam) hata = "ODEME TOPLAMI UYUSMUYOR";
                    }
                }
                catch (Exception) { return 3; }   // sepet okunamadı
                if (hata.Length == 0) fisNo++;
            }
            var sonuc = JsonSerializer.Serialize(new Dictionary<string, object>
            {
                ["basketId"] = id, ["documentType"] = belgeTipi, ["status"] = hata.Length == 0 ? 0 : -1,
                ["docStatus"] = hata.Length == 0 ? "OK" : hata, ["fNum"] = hata.Length == 0 ? fisNo : 0, ["zNum"] = zNo,
                ["paymentCount"] = 0, ["uuid"] = Guid.NewGuid().ToString()
            });
            // cihaz sonucu ayrı iş parçacığında bildirir
            Task.Run(() => { Thread.Sleep(5); seriGeri?.Invoke(3, sonuc); });
            return 0;
        }

        public void deleteCommunication()
        {
            lock (kilit) bagli = false;
            durumGeri?.Invoke(false, MaliNo);
        }
    }
}
