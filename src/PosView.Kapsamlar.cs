/*
 * Holds the state and handlers that report, receipt-device, cash-handover, product-note and table
 * screens in PosView need. Report handlers return a tuple of error text, a label, device work and
 * a show-as-text flag. MbIslemKapsam.Calistir consumes that tuple: it shows the error, or runs the
 * work through View.MbCalistir and shows the result. Note, table and merge handlers change View
 * state and often reopen their screen through BeginInvoke. MasaSinamaKapsam counts check results
 * and gives id predicates for table lookups.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Media;
using System.Windows.Forms;
using OblaLin.Okc;

namespace OblaLin;

public partial class PosView : Control
{
    private sealed partial class RaporKapsam{internal (string,string,System.Func<OblaLin.Okc.OkcResult>,bool) ZOnIzleme(string[] v){if(ip!=null){if(OblaLin.PosView.RTarih(v[0],out var b)&&OblaLin.PosView.RTarih(v[1],out var y)&&!(y<b)){return(null,Fmt.D(b)+" – "+Fmt.D(y)+" önizlemesi hazırlanıyor (kağıt çıkmaz)",()=>{var(d,ok)=TarihtekiZler(ip,b,y);return ok??new OkcResult{Ok=true,Veri=OblaLin.PosView.MbOnIzleme(Fmt.D(b)+" – "+Fmt.D(y),d)};},true);}return("Son tarih ilk tarihten önce olamaz",null,null,false);}return OblaLin.PosView.RaporYok();}
            /// <summary>
            /// Needs the device (ip) and a valid date range; a reversed range returns only the
            /// error text. The deferred work gets the Z list from TarihtekiZler and returns its
            /// non-null failure result first. Otherwise it prints from the Item1 of the first entry
            /// to the Item1 of the last. The true flag makes Calistir show the device result as
            /// text through MbMetin.
            /// </summary>
            internal (string,string,System.Func<OblaLin.Okc.OkcResult>,bool) MaliBellekYazdir(string[] v,string m){if(ip!=null){if(OblaLin.PosView.RTarih(v[0],out var b)&&OblaLin.PosView.RTarih(v[1],out var y)&&!(y<b)){return(null,$@"Mali bellek raporu ({Fmt.D(b)} – {Fmt.D(y)}) yazarkasadan yazdırılıyor",()=>{var(d,ok)=TarihtekiZler(ip,b,y);return ok??ip.MaliBellekZ(d[0].Item1,d[d.Count-1].Item1);},true);}return("Son tarih ilk tarihten önce olamaz",null,null,false);}return OblaLin.PosView.RaporYok();}
            /// <summary>
            /// The day loop stops when the end date is passed or when more than 400 days separate
            /// the day from the start, so it covers at most 401 days. Inside the loop, ip is a
            /// local count and hides the device field. Cancelled documents and basket cancellations
            /// both count as İPTAL. For example, 5 live docs, 1 cancelled doc and 2 basket
            /// cancellations print SATIŞ 5, İPTAL 3. Days with neither are skipped.
            /// </summary>
            internal (string,string,bool) HareketOnIzleme(string[] v){if(!OblaLin.PosView.TarihAraligi(v,out var b,out var y)){return("Son tarih ilk tarihten önce olamaz",null,false);}var sb=new System.Text.StringBuilder();sb.AppendLine("HAREKET DOSYASI (Hr / Hi)");sb.AppendLine($@"{Fmt.D(b)} - {Fmt.D(y)}  KASA {View.Kasa}");sb.AppendLine(Fmt.Line);sb.AppendLine(Fmt.Pad("GÜN",12,false)+Fmt.Pad("SATIŞ",9,true)+Fmt.Pad("İPTAL",9,true));int s=0,ic=0;for(var g=b.Date;g<=y.Date&&(g-b.Date).TotalDays<=400;g=g.AddDays(1)){var d=Repo.Docs(View.Kasa,g,g.AddDays(1),100000,true,false);int sa=d.Count(d=>!d.Cancelled),ip=d.Count(d=>d.Cancelled)+Repo.SepetIptalleri(View.Kasa,g,g.AddDays(1)).Count;if(sa+ip==0){continue;}s+=sa;ic+=ip;sb.AppendLine(Fmt.Pad(Fmt.D(g),12,false)+Fmt.Pad(sa.ToString(),9,true)+Fmt.Pad(ip.ToString(),9,true));}sb.AppendLine(Fmt.Line);sb.AppendLine(Fmt.Pad("TOPLAM",12,false)+Fmt.Pad(s.ToString(),9,true)+Fmt.Pad(ic.ToString(),9,true));sb.AppendLine();sb.AppendLine("Klasör: "+Hareket.Klasor(View.A));var mev=Hareket.Mevcutlar(View.A,View.cfg,b,y);sb.AppendLine(mev.Count==0?"Bu günlere ait mevcut dosya yok.":$@"Mevcut dosyalar ({mev.Count}) — yeniden oluşturulurken YDK klasörüne yedeklenir:");foreach(var d in mev){sb.AppendLine("  "+Path.GetFileName(d));}return(null,sb.ToString(),false);}
            /// <summary>
            /// Refuses in TestMode before touching files. The finally block clears the wait cursor
            /// even if TekrarOlustur throws.
            /// </summary>
            internal void HareketOlustur(RaporPanel p){if(!OblaLin.PosView.TarihAraligi(p.Degerler,out var b,out var y)){p.ShowError("Son tarih ilk tarihten önce olamaz");return;}if(View.TestMode){p.ShowError("Deneme modunda dosya oluşturulmaz");return;}View.UseWaitCursor=true;try{p.Goster(Hareket.TekrarOlustur(View.A,View.cfg,b,y),false);}finally{View.UseWaitCursor=false;}}
            /// <summary>
            /// The day after the end date is passed as the upper bound, as EArsivDosya also does.
            /// Only uncancelled FATURA documents are listed. Customer names are cut to 36
            /// characters, and the footer gives the count and the sum of Total.
            /// </summary>
            internal (string,string,bool) EArsivOnIzleme(string[] v){if(!OblaLin.PosView.TarihAraligi(v,out var b,out var y)){return("Son tarih ilk tarihten önce olamaz",null,false);}var d=Repo.DocsBetween(View.Kasa,b,y.AddDays(1),false).Where(d=>d.Type=="FATURA"&&!d.Cancelled).ToList();var sb=new System.Text.StringBuilder();sb.AppendLine("e-ARŞİV FATURALARI");sb.AppendLine($@"{Fmt.D(b)} - {Fmt.D(y)}  KASA {View.Kasa}");sb.AppendLine(Fmt.Line);foreach(var x in d){sb.AppendLine(Fmt.Pad(Fmt.No6(x.No)+" "+Fmt.D(x.Ts),26,false)+Fmt.Pad(Fmt.F2(x.Total),14,true));if(!string.IsNullOrWhiteSpace(x.Rc.CustName)){sb.AppendLine("  "+(x.Rc.CustName.Length>36?x.Rc.CustName.Substring(0,36):x.Rc.CustName));}}sb.AppendLine(Fmt.Line);sb.AppendLine(Fmt.LR(d.Count+" FATURA",Fmt.F2(d.Sum(d=>d.Total))));return(null,sb.ToString(),false);}
            /// <summary>
            /// Clears View._allKasa before calling ArsivFile with the same bounds that the preview
            /// uses.
            /// </summary>
            internal void EArsivDosya(RaporPanel p){if(!OblaLin.PosView.TarihAraligi(p.Degerler,out var b,out var y)){p.ShowError("Son tarih ilk tarihten önce olamaz");return;}View._allKasa=false;View.ArsivFile(b,y.AddDays(1));}
            /// <summary>
            /// Takes only BANK and YEMEK payments of open documents, in time order, and groups them
            /// by Label, or by Type when Label is blank. Amounts are multiplied by Sign, so refunds
            /// subtract. A 100 sale and a 30 refund on one label give a count of 2 and a total of
            /// 70. TryGetValue leaves (0,0) for a new key.
            /// </summary>
            internal (string,string,bool) PosIslemleri(string[] v){var sb=new System.Text.StringBuilder();var d=DateTime.Now;sb.AppendLine("POS İŞLEMLERİ (Z ALINMAMIŞ)");sb.AppendLine($@"{Fmt.D(d)} {Fmt.T(d)}  KASA {View.Kasa}");sb.AppendLine(Fmt.Line);var oz=new Dictionary<string,(int n,decimal t)>();foreach(var x in Repo.OpenDocs(View.Kasa).OrderBy(x=>x.Ts)){foreach(var p in x.Rc.Payments.Where(x=>x.Type=="BANK"||x.Type=="YEMEK")){string s=string.IsNullOrWhiteSpace(p.Label)?p.Type:p.Label;sb.AppendLine(Fmt.Pad(x.Ts.ToString("HH:mm")+" "+Fmt.No6(x.No)+(x.Sign<0?" İADE":""),18,false)+Fmt.Pad(Fmt.F2(x.Sign*p.Amount),22,true));sb.AppendLine("  "+(s.Length>36?s.Substring(0,36):s)+(string.IsNullOrWhiteSpace(x.OkcNo)?"":"  fiş "+x.OkcNo));oz.TryGetValue(s,out var c);oz[s]=(c.n+1,c.t+x.Sign*p.Amount);}}if(oz.Count==0){sb.AppendLine("Kartla alınmış ödeme yok.");}sb.AppendLine(Fmt.Line);foreach(var c in oz){sb.AppendLine(Fmt.LR(c.Key+" ("+c.Value.n+")",Fmt.F2(c.Value.t)));}sb.AppendLine(Fmt.LR("TOPLAM ("+oz.Values.Sum(x=>x.n)+")",Fmt.F2(oz.Values.Sum(x=>x.t))));return(null,sb.ToString(),true);}
            /// <summary>
            /// The handler is created on the first call and reused through bankaIsi on later calls.
            /// </summary>
            internal (string,string,System.Func<OblaLin.Okc.OkcResult>,bool) BankaUygulamasi(string[] v,string m){if(ip!=null){return(null,"Yazarkasada banka uygulaması açılıyor",bankaIsi??(bankaIsi=BankaUygulamasiAcildi),false);}return OblaLin.PosView.RaporYok();}
            /// <summary>
            /// Passes a failed device result through unchanged and replaces only a success with a
            /// fixed message.
            /// </summary>
            internal OblaLin.Okc.OkcResult BankaUygulamasiAcildi(){var r=ip.BankaUygulamasiAc();if(!r.Ok){return r;}return new OkcResult{Ok=true,Veri="BANKA UYGULAMASI YAZARKASADA AÇILDI\nİşlemi cihazın ekranından seçin."};}
            internal void YetkiIle(int n,System.Action a){View.Perm(n,a);}
            /// <summary>
            /// TestMode grants every permission number.
            /// </summary>
            internal bool YetkiVar(int n){return View.A.Can(View.user,n)||View.TestMode;}
        }
        /// <summary>
        /// An empty m means nothing has been rendered yet, so it returns an error and no work. The
        /// RaporBelgeBasKapsam it builds captures v and m for the deferred print.
        /// </summary>
        private sealed class RaporBelgeKapsam{public OblaLin.RaporOge Oge;public OblaLin.PosView.RaporKapsam Rapor;internal (string,string,System.Func<OblaLin.Okc.OkcResult>,bool) YazarkasadaBas(string[] v,string m){var k=new RaporBelgeBasKapsam{Kapsam=this,v=v,m=m};if(!string.IsNullOrEmpty(k.m)){return(null,"Belge yazarkasadan yazdırılıyor",new System.Func<OblaLin.Okc.OkcResult>(k.Bas),false);}return("Önce belgeyi görüntüleyin",null,null,false);}}
        /// <summary>
        /// Prefers the report's own narrow text from Oge.Dar(v). When that is missing or blank, it
        /// falls back to Dar32 of the displayed text.
        /// </summary>
        private sealed class RaporBelgeBasKapsam{public string[] v;public string m;public OblaLin.PosView.RaporBelgeKapsam Kapsam;internal OblaLin.Okc.OkcResult Bas(){var til=Kapsam.Oge.Dar!=null?Kapsam.Oge.Dar(v):"";var sr=Kapsam.Rapor.View.YazarkasaMetinBas(Kapsam.Rapor.ip,string.IsNullOrWhiteSpace(til)?OblaLin.PosView.Dar32(m):til);return sr.Ok?new OkcResult{Ok=true,Veri="BELGE YAZARKASADAN YAZDIRILDI"}:sr;}}
        /// <summary>
        /// Cashier matching uses plain string equality, so it is case-sensitive.
        /// </summary>
        private sealed class KasaTeslimKapsam{public string kasiyer;public System.Collections.Generic.List<OblaLin.CashMove> moves;public OblaLin.PosView View;public OblaLin.Okc.InposOkc ip;internal bool KasiyerinBelgesi(OblaLin.Doc d){return d.Cashier==kasiyer;}
            internal bool KasiyerinHareketi(OblaLin.CashMove m){return m.Cashier==kasiyer;}
            /// <summary>
            /// Takes the absolute value of the sum, not a sum of absolute values. Moves of +30 and
            /// −50 give 20, and −50 and −20 give 70.
            /// </summary>
            internal decimal TipToplami(string tip){return Math.Abs(moves.Where(m=>m.Type==tip).Sum(m=>m.Amount));}
            /// <summary>
            /// Puts the centered business title on its own first line only when Unvan is not empty.
            /// </summary>
            internal string Yazdir(string metin){return TextSheet.PrintText((View.A.Unvan.Length>0?Fmt.Center(View.A.Unvan)+"\n":"")+metin,null);}
            /// <summary>
            /// Refuses while another device job runs (mbCalisiyor). The callback passes bitti the
            /// success text or the device message, plus the Ok flag.
            /// </summary>
            internal void YazarkasadaBas(string dar,System.Action<string,bool> bitti){if(View.mbCalisiyor){bitti("Yazarkasa işlemi sürüyor, lütfen bekleyin",false);return;}View.MbCalistir("Kasa Teslim Föyü",()=>View.YazarkasaMetinBas(ip,dar),r=>bitti(r.Ok?"Kasa teslim föyü yazarkasadan yazdırıldı.":r.Message,r.Ok));}
        }
        /// <summary>
        /// Does the same printing and result reporting as the lambdas in
        /// KasaTeslimKapsam.YazarkasadaBas, split into methods.
        /// </summary>
        private sealed class KasaTeslimBasKapsam{public string dar;public System.Action<string,bool> bitti;public OblaLin.PosView.KasaTeslimKapsam Kapsam;internal OblaLin.Okc.OkcResult Bas(){return Kapsam.View.YazarkasaMetinBas(Kapsam.ip,dar);}
                internal void Sonuc(OblaLin.Okc.OkcResult r){bitti(r.Ok?"Kasa teslim föyü yazarkasadan yazdırıldı.":r.Message,r.Ok);}
        }
        /// <summary>
        /// Tuple roles: Item1 is an error that stops early, and Item2 labels the wait and result
        /// texts. Item3 runs inside MbCalistir. Item4 chooses Goster with MbMetin over a plain
        /// Sonuc. A success with empty Veri reports "tamamlandı" after the label.
        /// </summary>
        private sealed class MbIslemKapsam{public OblaLin.RaporPanel p;public OblaLin.PosView View;internal void Calistir((string,string,System.Func<OblaLin.Okc.OkcResult>,bool) h){if(h.Item1!=null){p.ShowError(h.Item1);return;}if(View.mbCalisiyor){p.ShowError("Yazarkasa işlemi sürüyor, lütfen bekleyin");return;}p.Bekle(h.Item2+"…");View.MbCalistir(h.Item2,h.Item3,r=>{if(!r.Ok){p.Sonuc("YAPILAMADI: "+h.Item2+"\n"+r.Message);return;}if(h.Item4){p.Goster(OblaLin.PosView.MbMetin(r),true);return;}p.Sonuc(string.IsNullOrEmpty(r.Veri)?h.Item2+" — tamamlandı.":r.Veri);
    });}
            }
        /// <summary>
        /// Applies the same result rules as the callback in MbIslemKapsam.Calistir, using the
        /// stored tuple h and the panel of Kapsam.
        /// </summary>
        private sealed class MbSonucKapsam{public (string,string,System.Func<OblaLin.Okc.OkcResult>,bool) h;public OblaLin.PosView.MbIslemKapsam Kapsam;internal void Sonuc(OblaLin.Okc.OkcResult r){if(!r.Ok){Kapsam.p.Sonuc("YAPILAMADI: "+h.Item2+"\n"+r.Message);return;}if(h.Item4){Kapsam.p.Goster(OblaLin.PosView.MbMetin(r),true);return;}Kapsam.p.Sonuc(string.IsNullOrEmpty(r.Veri)?h.Item2+" — tamamlandı.":r.Veri);}
            }
        /// <summary>
        /// The 120-character limit is checked here as well as in the form, so the choice path is
        /// also bounded. SaveCur runs before RenderCart, so the cart redraws from the saved entry.
        /// </summary>
        private sealed class UrunNotuKapsam{public OblaLin.PosView View;public Entry e;public System.Collections.Generic.List<string> secili;public System.Func<System.Collections.Generic.Dictionary<string,string>,string> NotFormu;public System.Action NotFormuEylemi;public System.Func<System.Collections.Generic.Dictionary<string,string>,string> HazirNotFormu;public System.Action HazirNotFormuEylemi;internal void NotKaydet(string n){if(n.Length>120){View.Toast("Ürün notu en çok 120 karakter olabilir.",BK.Warning,4000);return;}e.Not=n;View.SaveCur();View.RenderCart();}
            /// <summary>
            /// The tile is marked Selected when any entry of secili matches the note, ignoring case
            /// under the current culture.
            /// </summary>
            internal Choice NotSecenegi(string n){var k=new HazirNotKapsam{Kapsam=this,n=n};return new Choice(k.n,k.Sec,"",0){Kind=BK.Tile,Selected=secili.Any(k.Ayni)};
            }
            /// <summary>
            /// BeginInvoke defers opening the form until the current event handler returns.
            /// </summary>
            internal void NotDuzenle(){View.BeginInvoke(NotFormuGoster);}
            /// <summary>
            /// ??= caches the save delegate in NotFormu, so later opens reuse it. The field is
            /// prefilled with the current note, or empty.
            /// </summary>
            internal void NotFormuGoster(){View.ShowSheet(new FormSheet(e.Name+" · ürün notu",new List<Fld>{new Fld{Key="n",Label="Not",Value=e.Not??""}},NotFormu ??=NotFormuKaydet,"Kaydet",true));}
            /// <summary>
            /// Returns an empty string on success and the error text otherwise. Input is trimmed
            /// before the length check.
            /// </summary>
            internal string NotFormuKaydet(System.Collections.Generic.Dictionary<string,string> v){string n=(v["n"]??"").Trim();if(n.Length>120){return "Not en çok 120 karakter olabilir.";}NotKaydet(n);return "";}
            internal void HazirNotEkle(){View.BeginInvoke(HazirNotFormuGoster);}
            internal void HazirNotFormuGoster(){View.ShowSheet(new FormSheet("Hazır Notlara Ekle",new List<Fld>{new Fld{Key="n",Label="Yeni hazır not (örn. Limonlu)"}},HazirNotKaydet,"Kaydet",true));}
            /// <summary>
            /// Pipes and commas become spaces, so "Az, buzlu" turns into "Az  buzlu". The list is
            /// stored joined by "|" under X["urunNotlari"], with X created when null. The length
            /// must be 1–30 after trimming. A case-insensitive duplicate is not added, but the list
            /// is still saved. Save exceptions return as form errors. On success the note screen
            /// reopens.
            /// </summary>
            internal string HazirNotKaydet(System.Collections.Generic.Dictionary<string,string> v){string n=(v["n"]??"").Trim().Replace("|"," ").Replace(","," ");if(n.Length==0){return "Notu yazın.";}if(n.Length>30){return "Hazır not en çok 30 karakter olabilir.";}var l=View.HazirNotlar();if(!l.Any(x=>string.Equals(x,n,StringComparison.CurrentCultureIgnoreCase))){l.Add(n);}try{var a=View.A;a.X??=new Dictionary<string,string>();View.A.X["urunNotlari"]=string.Join("|",l);Repo.SaveSettings(View.A);}catch(Exception ex){return "Kaydedilemedi: "+ex.Message;}View.BeginInvoke(View.UrunNotu);return "";}
                /// <summary>
                /// Saving an empty note clears it through the normal save path.
                /// </summary>
                internal void NotSil(){NotKaydet("");}
        }
        /// <summary>
        /// The new note comes from NotDegistir applied to the current note and this preset. The
        /// screen is then reopened so the Selected marks refresh.
        /// </summary>
        private sealed class HazirNotKapsam{public string n;public OblaLin.PosView.UrunNotuKapsam Kapsam;internal void Sec(){Kapsam.NotKaydet(NotDegistir(Kapsam.e.Not,n));Kapsam.View.BeginInvoke(Kapsam.View.UrunNotu);}
            internal bool Ayni(string x){return string.Equals(x,n,StringComparison.CurrentCultureIgnoreCase);}
            }
        private sealed class NotKapsam{public string n;internal bool Ayni(string x){return string.Equals(x,n,StringComparison.CurrentCultureIgnoreCase);
    }}
        /// <summary>
        /// ToList copies the sheets first, because closing them while enumerating View.sheets
        /// directly would change the sequence being read.
        /// </summary>
        private sealed class MasaKapsam{public OblaLin.PosView View;public OblaLin.Masa m;public System.Action TasiEylemi;public System.Action BirlestirEylemi;internal void SheetleriKapat(){foreach(var x in View.sheets.OfType<MasaSheet>().ToList()){View.CloseSheet(x);}}
            internal void Ac(){SheetleriKapat();View.MasaAc(m);}
            /// <summary>
            /// The account is taken only if MasaAc actually made this table active.
            /// </summary>
            internal void HesapAl(){SheetleriKapat();View.MasaAc(m);if(View.aktifMasa==m.Id){View.HesapAl();}}
            internal void HesapGoster(){View.MasaHesapGoster(m);}
            /// <summary>
            /// Does nothing when no MasaSheet is open.
            /// </summary>
            internal void Bilgi(){View.sheets.OfType<MasaSheet>().LastOrDefault()?.BilgiGoster(m.Id);}
            /// <summary>
            /// Defers opening the move-target picker through BeginInvoke.
            /// </summary>
            internal void TasiBaslat(){View.BeginInvoke(TasiHedef);}
            internal void TasiHedef(){View.MasaTasiHedef(m);}
            internal void BirlestirBaslat(){View.BeginInvoke(BirlestirSec);}
            internal void BirlestirSec(){View.MasaBirlestirSec(m);}
            /// <summary>
            /// The open document is cancelled only if MasaAc actually made this table active.
            /// </summary>
            internal void Iptal(){SheetleriKapat();View.MasaAc(m);if(View.aktifMasa==m.Id){View.CancelDoc();}}
        }
        /// <summary>
        /// A valid merge target is an empty table that is not the active one.
        /// </summary>
        private sealed class MasaBirlestirKapsam{public OblaLin.PosView View;public OblaLin.Masa a;public OblaLin.Masa b;public decimal toplam;internal bool BosHedef(OblaLin.Masa x){return!x.Dolu&&x.Id!=View.aktifMasa;
            }
            /// <summary>
            /// Any exception becomes the result text, and an empty text means success. A 7-second
            /// toast shows green or red, then the table screen reopens on the target's section.
            /// </summary>
            internal void Birlestir(OblaLin.Masa hedef){string r;try{r=OblaLin.PosView.MasaBirlestirHedefe(a.Id,b.Id,hedef.Id,View.MasaCihaz);}catch(Exception ex){r=ex.Message;}View.Toast(r.Length==0?a.Ad+" ve "+b.Ad+" birleşti; adisyon "+hedef.Ad+" masasında ("+T.Money(toplam)+").":"Birleştirilemedi: "+r,r.Length==0?BK.Success:BK.Danger,7000);View.MasaEkrani(OblaLin.MasaSheet.BolumAdi(hedef),false);
            }
            internal void BirinciyeBirlestir(){Birlestir(a);}
            internal void IkinciyeBirlestir(){Birlestir(b);
            }
            /// <summary>
            /// Each target tile calls Birlestir through its own MasaBirlestirHedefKapsam.
            /// </summary>
            internal Choice HedefSecenegi(OblaLin.Masa h){var k=new MasaBirlestirHedefKapsam{Kapsam=this,h=h};return new Choice(k.h.Ad,k.Birlestir,"ikisi de boşalır",0){Kind=BK.Tile};}
        }
        private sealed class MasaBirlestirHedefKapsam{public OblaLin.Masa h;public OblaLin.PosView.MasaBirlestirKapsam Kapsam;internal void Birlestir(){Kapsam.Birlestir(h);
    }}
        /// <summary>
        /// Every Kaydet call adds to n, and a failure also adds to hata and a line. For example,
        /// Kaydet("x", false, "y") appends "  HATA: x → y".
        /// </summary>
        private sealed class MasaSinamaKapsam{public int n;public int hata;public System.Text.StringBuilder sb;public int a;public int b;public int yeni;public int c;public OblaLin.Masa bahce;public OblaLin.Masa dolan;internal void Kaydet(string ad,bool ok,string ek=""){n++;if(!ok){hata++;sb.AppendLine("  HATA: "+ad+(ek.Length>0?" → "+ek:""));}}
        /// <summary>
        /// These predicates compare Id with a, b, yeni or c. BahceMasasi and DolanMasa compare with
        /// the Id of the stored Masa, so those fields must be set first.
        /// </summary>
        internal bool MasaA1(OblaLin.Masa x){return x.Id==a;}
            internal bool MasaA2(OblaLin.Masa x){return x.Id==a;}
            internal bool MasaA3(OblaLin.Masa x){return x.Id==a;}
            internal bool MasaB1(OblaLin.Masa x){return x.Id==b;}
            internal bool MasaB2(OblaLin.Masa x){return x.Id==b;}
            internal bool MasaB3(OblaLin.Masa x){return x.Id==b;}
            internal bool MasaB4(OblaLin.Masa x){return x.Id==b;}
            internal bool YeniMasa(OblaLin.Masa x){return x.Id==yeni;}
            internal bool MasaA4(OblaLin.Masa x){return x.Id==a;}
            internal bool MasaA5(OblaLin.Masa x){return x.Id==a;}
            internal bool MasaA6(OblaLin.Masa x){return x.Id==a;}
            internal bool MasaA7(OblaLin.Masa x){return x.Id==a;}
            internal bool MasaC(OblaLin.Masa x){return x.Id==c;}
            internal bool MasaA8(OblaLin.Masa x){return x.Id==a;}
            internal bool MasaA9(OblaLin.Masa x){return x.Id==a;}
            internal bool MasaA10(OblaLin.Masa x){return x.Id==a;}
            internal bool MasaA11(OblaLin.Masa x){return x.Id==a;}
            internal bool MasaA12(OblaLin.Masa x){return x.Id==a;}
            internal bool MasaB5(OblaLin.Masa x){return x.Id==b;}
            internal bool MasaB6(OblaLin.Masa x){return x.Id==b;}
            internal bool MasaA13(OblaLin.Masa x){return x.Id==a;}
            internal bool MasaA14(OblaLin.Masa x){return x.Id==a;}
            internal bool MasaA15(OblaLin.Masa x){return x.Id==a;}
            internal bool MasaB7(OblaLin.Masa x){return x.Id==b;}
            /// <summary>
            /// Reads bahce.Id, so bahce must be assigned before this predicate runs.
            /// </summary>
            internal bool BahceMasasi(OblaLin.Masa x){return x.Id==bahce.Id;}
            internal bool MasaA16(OblaLin.Masa x){return x.Id==a;}
            internal bool MasaB8(OblaLin.Masa x){return x.Id==b;}
            internal bool MasaA17(OblaLin.Masa x){return x.Id==a;}
            internal bool MasaB9(OblaLin.Masa x){return x.Id==b;}
            /// <summary>
            /// Reads dolan.Id, so dolan must be assigned before this predicate runs.
            /// </summary>
            internal bool DolanMasa(OblaLin.Masa x){return x.Id==dolan.Id;
    }}
        private sealed partial class UrunEkleKapsam{public OblaLin.PosView View;public OblaLin.Product p;public System.Nullable<decimal> qty;public System.Nullable<decimal> price;public decimal fiyat;public decimal miktar;internal void Ekle(){View.AddProduct(p,qty,price);}internal void EkleYeniden(){View.AddProduct(p,qty,price);
    }}
}
