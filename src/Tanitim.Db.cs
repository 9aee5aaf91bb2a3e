using Microsoft.Data.SqlClient;

namespace OblaLin;

public static partial class Tanitim
{
    /// <summary>
    /// Tanıtım veritabanı: kasanın sunucusunda ayrı bir veritabanı (adı kasanınkine "_TANITIM" eklenerek),
    /// kasanın kendi verisine dokunulmaz. yenile → veritabanı silinir; Db.Init onu boş kurup örnek
    /// verilerle doldurur. Dönüş: tanıtımın bağlantı metni.
    /// </summary>
    public static string DbHazirla(string cs, bool yenile)
    {
        var b = new SqlConnectionStringBuilder(cs);
        string db = (string.IsNullOrWhiteSpace(b.InitialCatalog) ? "OBLALIN" : b.InitialCatalog) + "_TANITIM";
        if (yenile)
        {
            var mb = new SqlConnectionStringBuilder(b.ConnectionString) { InitialCatalog = "master" };
            using var c = new SqlConnection(mb.ConnectionString);
            c.Open();
            using var cmd = c.CreateCommand();
            // Db.Init'teki gibi: ad parametreyle gelir, ']' atılarak köşeli parantez içinde kalır.
            cmd.CommandText = "IF DB_ID(@n) IS NOT NULL EXEC('DROP DATABASE [' + @n + ']')";
            cmd.Parameters.AddWithValue("@n", db.Replace("]", ""));
            cmd.ExecuteNonQuery();
        }
        b.InitialCatalog = db;
        return b.ConnectionString;
    }
}
