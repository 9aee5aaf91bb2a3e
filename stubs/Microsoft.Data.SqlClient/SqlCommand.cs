// SQL Server istemcisinin yerine geçen parça (SQLite üzerinde çalışır): T-SQL komutu.
// Metin Yorumlayici'da SQLite'a çevrilip çalıştırılır; ExecuteNonQuery değişen satırları toplar (DML yoksa 0),
// ExecuteScalar ilk sonuç kümesinin ilk değerini verir (satır yoksa null), ExecuteReader ilk sonuç kümesini okur.
using System;

namespace Microsoft.Data.SqlClient
{
    public sealed class SqlCommand : IDisposable
    {
        public SqlCommand() { }
        public SqlCommand(string cmdText) { CommandText = cmdText; }
        public SqlCommand(string cmdText, SqlConnection connection) { CommandText = cmdText; Connection = connection; }
        public SqlCommand(string cmdText, SqlConnection connection, SqlTransaction transaction)
        { CommandText = cmdText; Connection = connection; Transaction = transaction; }

        public string CommandText { get; set; }
        /// <summary>Saniye; SQLite'ta kilit bekleme süresi olarak kullanılır.</summary>
        public int CommandTimeout { get; set; } = 30;
        public SqlConnection Connection { get; set; }
        public SqlTransaction Transaction { get; set; }
        public SqlParameterCollection Parameters { get; } = new SqlParameterCollection();

        Sonuc Calistir()
        {
            if (Connection == null || Connection.Sqlite == null)
                throw new InvalidOperationException("ExecuteNonQuery requires an open and available Connection.");
            if (string.IsNullOrWhiteSpace(CommandText)) throw new InvalidOperationException("The CommandText property has not been initialized.");
            return new Yorumlayici(Connection, Parameters, CommandTimeout).Calistir(CommandText);
        }

        public int ExecuteNonQuery() => Calistir().Degisen;

        public object ExecuteScalar()
        {
            var s = Calistir();
            if (s.Satirlar == null || s.Satirlar.Count == 0 || s.Satirlar[0].Length == 0) return null;
            return s.Satirlar[0][0];
        }

        public SqlDataReader ExecuteReader() => new SqlDataReader(Calistir());

        public void Dispose() { }
    }
}
