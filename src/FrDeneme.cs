/*
 * Builds two small 80 mm receipts in FastReport, one with fixed text and one whose total line
 * holds a [Toplam] parameter expression, then prepares each, exports it to PNG and returns a
 * multi-line text of the results. Calistir first records the FastReport assembly version and the
 * executable size in MB. It then uses reflection to check whether Report has Print* methods and
 * whether the barcode type exists. Each receipt is built inside its own try, so a failure becomes
 * one result line and the other receipt still runs; the outer catch covers failures before the
 * loop.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using FastReport;

namespace OblaLin;
/// <summary>
/// FastReport denemesi — "TOPLAM [Toplam] TL" gibi ifade içeren fişin FastReport'tan geçip geçmediği.<br/>
///  FrDeneme.Calistir(png) → ayrıntı metni; ifade içeren fişin resmi verilen yola, düz fişinki "-duz.png" ekiyle yazılır.
/// </summary>
public static class FrDeneme
{
    public static string Calistir( string pngYolu )
    {
        var sb = new StringBuilder();
        try
        {
            var fr = typeof( FastReport.Report ).Assembly;
            // Integer division by 1048576 truncates to whole MiB, so a 900 KB executable shows as
            // 0 MB.
            sb.AppendLine( "FASTREPORT: sürüm " + fr.GetName().Version + " · exe " + new FileInfo( Application.ExecutablePath ).Length / 1048576 + " MB" );
            sb.AppendLine( "FASTREPORT: yazdırma yöntemi " + ( typeof( FastReport.Report ).GetMethods().Any( m => m.Name.StartsWith( "Print" ) ) ? "VAR (" + string.Join( ",", typeof( FastReport.Report ).GetMethods().Where( m => m.Name.StartsWith( "Print" ) ).Select( m => m.Name ).Distinct() ) + ")" : "yok (çıktı resme alınıp bizim kodla basılacak)" ) + " · barkod nesnesi " + ( fr.GetType( "FastReport.Barcode.BarcodeObject" ) != null ? "var" : "yok" ) );

            // The plain receipt runs first, so its "-duz.png" image is written even if the
            // expression receipt later fails.
            foreach( bool ifadeli in new[] { false, true } )
            {
                var sw = System.Diagnostics.Stopwatch.StartNew();
                try
                {
                    using var rep = new FastReport.Report();
                    // Paper sizes are in millimetres: 80 mm wide with 2 mm side margins leaves the
                    // 76 mm text width that Metin uses.
                    var sayfa = new FastReport.ReportPage { PaperWidth = 80, PaperHeight = 110, LeftMargin = 2, RightMargin = 2, TopMargin = 2, BottomMargin = 2 };
                    rep.Pages.Add( sayfa ); sayfa.CreateUniqueName();
                    var bant = new FastReport.ReportTitleBand { Height = FastReport.Utils.Units.Millimeters * 60 };
                    sayfa.ReportTitle = bant; bant.CreateUniqueName();

                    float mm = FastReport.Utils.Units.Millimeters, y = 0;
                    // Metin stacks each line under the previous one by advancing the captured y by
                    // the line height, so call order fixes vertical order; heights 7, 6, 5 and 5
                    // put the total line at 23 mm.
                    void Metin( string m, float pt, FontStyle st, float yuk, HorzAlign hiza = HorzAlign.Left )
                    {
                        var o = new FastReport.TextObject { Bounds = new RectangleF( 0, y, 76 * mm, yuk * mm ), Text = m, Font = new Font( "Arial", pt, st ), HorzAlign = hiza };
                        bant.Objects.Add( o ); o.CreateUniqueName(); y += yuk * mm;
                    }
                    Metin( "ÖRNEK İŞLETME", 12, FontStyle.Bold, 7, HorzAlign.Center );
                    Metin( "OblaLin deneme fişi · ğüşiöç ĞÜŞİÖÇ", 9, FontStyle.Regular, 6, HorzAlign.Center );
                    Metin( "EKMEK                 2 x 20,00      40,00", 9, FontStyle.Regular, 5 );
                    Metin( "SIMIT SUSAMLI         1 x 20,00      20,00", 9, FontStyle.Regular, 5 );
                    Metin( ifadeli ? ( "TOPLAM  [Toplam] TL" ) : "TOPLAM  60,00 TL", 14, FontStyle.Bold, 9, HorzAlign.Right );
                    // The parameter is set only for the expression receipt, and before Prepare,
                    // which is where FastReport evaluates [Toplam].
                    if( ifadeli ) rep.SetParameterValue( "Toplam", "60,00" );

                    bool hazir = rep.Prepare();
                    // ChangeExtension with null strips the extension, so "fis.png" becomes
                    // "fis-duz.png" for the plain receipt.
                    string png = ifadeli ? pngYolu : Path.ChangeExtension( pngYolu, null ) + "-duz.png";
                    using var ix = new global::FastReport.Export.Image.ImageExport { ImageFormat = global::FastReport.Export.Image.ImageExportFormat.Png, Resolution = FrBelge.Dpi };
                    rep.Export( ix, png );
                    // The file is read back for its size, so "YOK" means the export left no file
                    // at that path.
                    sb.AppendLine( $"FASTREPORT: {( ifadeli ? "alan (ifade) içeren" : "düz yazılı" )} fiş · hazırlama {( hazir ? "tamam" : "BAŞARISIZ" )} · {sw.ElapsedMilliseconds} ms · resim {( File.Exists( png ) ? ( new FileInfo( png ).Length / 1024 ) + " KB" : "YOK" )}" );
                }
                catch( Exception ex )
                {
                    // The inner exception's message is preferred, and line breaks are flattened so
                    // each receipt yields exactly one result line.
                    sb.AppendLine( $"FASTREPORT: {( ifadeli ? "alan (ifade) içeren" : "düz yazılı" )} fiş · HATA {ex.GetType().Name}: {( ex.InnerException ?? ex ).Message}".Replace( '\r', ' ' ).Replace( '\n', ' ' ) );
                }
            }
        }
        catch( Exception ex )
        {
            sb.AppendLine( "FASTREPORT: HATA " + ex.GetType().Name + ": " + ex.Message );
        }
        return sb.ToString();
    }
}
