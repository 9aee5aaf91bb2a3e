using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;

namespace OblaLin;

/// <summary>
/// Log sistemi. Günlük log dosyaları Klasorler.LogPos altında &lt;yyyyMMdd&gt;.log olarak tutulur;
/// SQL teşhis logu Klasorler.LogSql altında SQL_&lt;yyyyMMdd&gt;.log dosyasına gider.
/// </summary>
public static class Log
{
    static readonly object L = new();
    /// <summary>Sessiz catch'leri BOĞMA için: aynı hatadan dakikada bir satır (spam engeli).</summary>
    static readonly Dictionary<string, DateTime> sessizSon = new();

    /// <summary>
    /// Sessiz catch'lerin YERİNE — hatayı yutmaz, dosya+satır+hata sınıfı+mesajla loga düşürür.
    /// Kullanım: catch (Exception ex) { Log.Sessiz(ex); }
    /// </summary>
    public static void Sessiz(Exception ex,
        [CallerMemberName] string yontem = "",
        [CallerFilePath] string dosya = "",
        [CallerLineNumber] int satir = 0)
    {
        // Logging must never throw back into the caller's catch block, so any failure here is
        // swallowed.
        try
        {
            string konum = $"{Path.GetFileName(dosya)}:{satir}";
            lock (sessizSon)
            {
                // Throttle per file:line only; the same location logs at most once per minute, and
                // a different exception at that location inside the window is dropped too.
                if (sessizSon.TryGetValue(konum, out var son) && DateTime.Now - son < TimeSpan.FromMinutes(1)) return;
                sessizSon[konum] = DateTime.Now;
            }
            // Written outside the sessizSon lock; Write takes its own lock L, so the two locks are
            // never held together.
            Write($"SESSİZ HATA {konum} ({yontem}): {ex.GetType().Name}: {ex.Message}");
        }
        catch { }
    }

    /// <summary>
    /// SQL teşhis logu — SQL'e giden çağrılar burada görülür.
    /// </summary>
    public static void Sql(string msg)
    {
        try
        {
            lock (L)
            {
                // Created on every call so a deleted folder is recreated; the shared lock L also
                // serializes SQL and POS writes.
                Directory.CreateDirectory(Klasorler.LogSql);
                File.AppendAllText(
                    Path.Combine(Klasorler.LogSql, "SQL_" + DateTime.Now.ToString("yyyyMMdd") + ".log"),
                    DateTime.Now.ToString("HH:mm:ss.fff") + "  " + msg + Environment.NewLine);
            }
        }
        catch { }
    }

    public static void Write(string msg)
    {
        try
        {
            lock (L)
            {
                string dir = Klasorler.LogPos;
                Directory.CreateDirectory(dir);
                // Date and time are read separately, so a line written just after midnight can
                // carry the new day's time in the previous day's file.
                File.AppendAllText(Path.Combine(dir, DateTime.Now.ToString("yyyyMMdd") + ".log"),
                    DateTime.Now.ToString("HH:mm:ss.fff") + "  " + msg + Environment.NewLine);
            }
        }
        catch { }
    }
}
