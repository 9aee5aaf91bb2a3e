/*
 * Holds the raw text fields of a copied record, each defaulting to an empty string, and a helper
 * bound to one open connection. The helper runs long statements and reads a table's column
 * metadata.
 */
using Microsoft.Data.SqlClient;

namespace OblaLin;

public static partial class Repo
{
    private sealed partial class Ham
    {
        public string BelgeKodu = "";
        public string CariKodu = "";
        public string CariAdi = "";
        public string VergiNo = "";
        public string Kasiyer = "";
        public string Okc = "";
        public string Aciklama = "";
    }

    private sealed class CopyContext
    {
        public SqlConnection Conn = null!;
        internal void Exec(string sql, params (string, object)[] p)
        {
            using var cmd = Conn.CreateCommand();
            // 1800 seconds, which is 30 minutes, for large copy statements.
            cmd.CommandTimeout = 1800;
            cmd.CommandText = sql;
            foreach (var (n, v) in p) cmd.Parameters.AddWithValue(n, v);
            cmd.ExecuteNonQuery();
        }
        /// <summary>
        /// Returns names in table order without identity and computed columns, which cannot take
        /// explicit insert values. The name is looked up under "dbo.".
        /// </summary>
        internal List<string> Columns(string t) =>
            Db.Query(Conn, null, "SELECT name FROM sys.columns WHERE object_id=OBJECT_ID(@t) AND is_identity=0 AND is_computed=0 ORDER BY column_id",
                r => Db.S(r, "name"), ("@t", "dbo." + t));
        /// <summary>
        /// True when the dbo table has a FISID column.
        /// </summary>
        internal bool HasFisId(string t) =>
            Convert.ToInt32(Db.Scalar(Conn, null, "SELECT COUNT(*) FROM sys.columns WHERE object_id=OBJECT_ID(@t) AND name='FISID'",
                ("@t", "dbo." + t))) > 0;
        internal (string, List<string>) ColumnsOf(string t) => (t, Columns(t));
    }
}
