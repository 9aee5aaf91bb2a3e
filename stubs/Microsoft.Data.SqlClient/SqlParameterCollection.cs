// SQL Server istemcisinin yerine geçen parça (SQLite üzerinde çalışır): komut parametreleri (@ad → değer).
using System;
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.Data.SqlClient
{
    /// <summary>
    /// Only a name and a value are kept; the real class also has Direction, Size and SqlDbType.
    /// </summary>
    public sealed class SqlParameter
    {
        public SqlParameter(string parameterName, object value) { ParameterName = parameterName; Value = value; }
        public string ParameterName { get; set; }
        public object Value { get; set; }
    }

    public sealed class SqlParameterCollection : IEnumerable<SqlParameter>
    {
        readonly List<SqlParameter> l = new List<SqlParameter>();

        public SqlParameter AddWithValue(string parameterName, object value)
        {
            var p = new SqlParameter(parameterName, value);
            l.Add(p);
            return p;
        }
        public int Count => l.Count;
        public void Clear() => l.Clear();
        public IEnumerator<SqlParameter> GetEnumerator() => l.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => l.GetEnumerator();
    }
}
