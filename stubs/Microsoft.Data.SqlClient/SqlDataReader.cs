// SQL Server istemcisinin yerine geçen parça (SQLite üzerinde çalışır): bir sonuç kümesini satır satır okur.
// Kümenin tamamı komut çalışırken okunur; sütun adları büyük/küçük harf ayırmadan bulunur (gerçeği gibi).
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Microsoft.Data.SqlClient
{
    public sealed class SqlDataReader : IDisposable
    {
        readonly List<string> adlar;
        readonly List<object[]> satirlar;
        int i = -1;

        internal SqlDataReader(Sonuc s)
        {
            adlar = s.Adlar ?? new List<string>();
            satirlar = s.Satirlar ?? new List<object[]>();
            RecordsAffected = s.Degisen;
        }

        public bool Read() => ++i < satirlar.Count;
        public bool HasRows => satirlar.Count > 0;
        public int FieldCount => adlar.Count;
        public int RecordsAffected { get; }
        public bool IsClosed { get; private set; }

        public string GetName(int ordinal) => adlar[ordinal];
        public int GetOrdinal(string name)
        {
            for (var k = 0; k < adlar.Count; k++) if (string.Equals(adlar[k], name, StringComparison.Ordinal)) return k;
            for (var k = 0; k < adlar.Count; k++) if (string.Equals(adlar[k], name, StringComparison.OrdinalIgnoreCase)) return k;
            throw new IndexOutOfRangeException(name);
        }

        object[] Satir => i >= 0 && i < satirlar.Count ? satirlar[i] : throw new InvalidOperationException("Invalid attempt to read when no data is present.");

        public object this[int ordinal] => Satir[ordinal];
        public object this[string name] => Satir[GetOrdinal(name)];
        public object GetValue(int ordinal) => Satir[ordinal];
        public bool IsDBNull(int ordinal) => Satir[ordinal] is DBNull;
        /// <summary>
        /// A null value throws InvalidCastException here; the real reader throws
        /// SqlNullValueException.
        /// </summary>
        public string GetString(int ordinal) => Satir[ordinal] is DBNull ? throw new InvalidCastException("Data is Null.") : Convert.ToString(Satir[ordinal], CultureInfo.InvariantCulture);
        public decimal GetDecimal(int ordinal) => Satir[ordinal] is DBNull ? throw new InvalidCastException("Data is Null.") : Convert.ToDecimal(Satir[ordinal], CultureInfo.InvariantCulture);
        /// <summary>
        /// These getters convert whatever is stored, while the real reader throws
        /// InvalidCastException unless the column already has that type.
        /// </summary>
        public int GetInt32(int ordinal) => Convert.ToInt32(Satir[ordinal], CultureInfo.InvariantCulture);
        public long GetInt64(int ordinal) => Convert.ToInt64(Satir[ordinal], CultureInfo.InvariantCulture);
        public bool GetBoolean(int ordinal) => Convert.ToBoolean(Satir[ordinal], CultureInfo.InvariantCulture);
        public DateTime GetDateTime(int ordinal) => Convert.ToDateTime(Satir[ordinal], CultureInfo.InvariantCulture);
        public double GetDouble(int ordinal) => Convert.ToDouble(Satir[ordinal], CultureInfo.InvariantCulture);

        /// <summary>
        /// Close only sets IsClosed and reads still work afterwards, unlike the real reader, which
        /// throws.
        /// </summary>
        public void Close() { IsClosed = true; }
        public void Dispose() => Close();
    }
}
