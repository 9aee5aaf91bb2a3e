// SQL Server istemcisinin yerine geçen parça (SQLite üzerinde çalışır): bağlantı dizesi çözücüsü.
// Anahtarların eş adları (Server/Data Source, Database/Initial Catalog, Trusted_Connection/Integrated Security…)
// tek ada indirilir; bilinmeyen anahtar ya da bozuk dize ArgumentException verir (gerçeği gibi).
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;

namespace Microsoft.Data.SqlClient
{
    public sealed class SqlConnectionStringBuilder : DbConnectionStringBuilder
    {
        /// <summary>
        /// Only these keywords are accepted; others the real builder supports, such as Failover
        /// Partner or Application Intent, give ArgumentException here.
        /// </summary>
        static readonly Dictionary<string, string> Adlar = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Data Source"] = "Data Source", ["Server"] = "Data Source", ["Address"] = "Data Source", ["Addr"] = "Data Source",
            ["Network Address"] = "Data Source",
            ["Initial Catalog"] = "Initial Catalog", ["Database"] = "Initial Catalog",
            ["Integrated Security"] = "Integrated Security", ["Trusted_Connection"] = "Integrated Security",
            ["User ID"] = "User ID", ["UID"] = "User ID", ["User"] = "User ID",
            ["Password"] = "Password", ["PWD"] = "Password",
            ["TrustServerCertificate"] = "Trust Server Certificate", ["Trust Server Certificate"] = "Trust Server Certificate",
            ["Connect Timeout"] = "Connect Timeout", ["Connection Timeout"] = "Connect Timeout", ["Timeout"] = "Connect Timeout",
            ["Encrypt"] = "Encrypt", ["Pooling"] = "Pooling", ["MultipleActiveResultSets"] = "Multiple Active Result Sets",
            ["Multiple Active Result Sets"] = "Multiple Active Result Sets", ["Application Name"] = "Application Name",
            ["App"] = "Application Name", ["Persist Security Info"] = "Persist Security Info",
            ["Max Pool Size"] = "Max Pool Size", ["Min Pool Size"] = "Min Pool Size", ["Workstation ID"] = "Workstation ID",
        };

        public SqlConnectionStringBuilder() { }
        public SqlConnectionStringBuilder(string connectionString) { ConnectionString = connectionString; }

        static string Ad(string keyword)
        {
            if (keyword == null) throw new ArgumentNullException(nameof(keyword));
            if (!Adlar.TryGetValue(keyword.Trim(), out var ad)) throw new ArgumentException("Keyword not supported: '" + keyword + "'.");
            return ad;
        }

        public override object this[string keyword]
        {
            // A supported keyword that was never set reads as null here, whereas the real builder
            // returns that keyword's default value.
            get { base.TryGetValue(Ad(keyword), out var v); return v; }
            set { if (value == null) base.Remove(Ad(keyword)); else base[Ad(keyword)] = value; }
        }
        public override bool ContainsKey(string keyword) => base.ContainsKey(Ad(keyword));
        public override bool Remove(string keyword) => base.Remove(Ad(keyword));
        public override bool TryGetValue(string keyword, out object value)
        {
            if (!Adlar.TryGetValue(keyword, out var ad)) { value = null; return false; }
            return base.TryGetValue(ad, out value);
        }

        string Yazi(string k) => base.TryGetValue(k, out var v) ? Convert.ToString(v, CultureInfo.InvariantCulture) : "";
        bool Evet(string k)
        {
            var s = Yazi(k).Trim();
            // Any other text simply reads as false; the real builder rejects a value it cannot
            // parse as a boolean with ArgumentException when the string is set.
            return s.Equals("true", StringComparison.OrdinalIgnoreCase) || s.Equals("yes", StringComparison.OrdinalIgnoreCase)
                || s.Equals("sspi", StringComparison.OrdinalIgnoreCase);
        }

        public string DataSource { get => Yazi("Data Source"); set => this["Data Source"] = value; }
        public string InitialCatalog { get => Yazi("Initial Catalog"); set => this["Initial Catalog"] = value; }
        public bool IntegratedSecurity { get => Evet("Integrated Security"); set => this["Integrated Security"] = value ? "True" : "False"; }
        public string UserID { get => Yazi("User ID"); set => this["User ID"] = value; }
        public string Password { get => Yazi("Password"); set => this["Password"] = value; }
        public bool TrustServerCertificate { get => Evet("Trust Server Certificate"); set => this["Trust Server Certificate"] = value ? "True" : "False"; }
        public int ConnectTimeout
        {
            get => int.TryParse(Yazi("Connect Timeout"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 15;
            set => this["Connect Timeout"] = value.ToString(CultureInfo.InvariantCulture);
        }
    }
}
