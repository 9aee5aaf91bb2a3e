// SQL Server istemcisinin yerine geçen parça (SQLite üzerinde çalışır): T-SQL metnini belirteçlere ayırır
// ('..', N'..', [..], "..", @değişken, #geçici, sayı, işaret; yorumlar atılır) ve belirteçlerden SQLite metni yazar.
using System;
using System.Collections.Generic;
using System.Text;

namespace Microsoft.Data.SqlClient
{
    internal enum Tur { Kelime, Tirnakli, Yazi, Sayi, Degisken, Isaret, Ham }

    internal sealed class Belirtec
    {
        public Tur T;
        public string S;
        public Belirtec(Tur t, string s) { T = t; S = s; }
        public string U => T == Tur.Kelime ? S.ToUpperInvariant() : null;
        public bool Is(string kelime) => T == Tur.Kelime && string.Equals(S, kelime, StringComparison.OrdinalIgnoreCase);
        public bool Isr(string isaret) => T == Tur.Isaret && S == isaret;
        /// <summary>Ad olabilecek belirteç (kelime ya da tırnaklı ad).</summary>
        public bool AdMi => T == Tur.Kelime || T == Tur.Tirnakli;
        public override string ToString() => Metin(this);

        public static Belirtec K(string s) => new Belirtec(Tur.Kelime, s);
        public static Belirtec I(string s) => new Belirtec(Tur.Isaret, s);
        public static Belirtec H(string s) => new Belirtec(Tur.Ham, s);
        public static Belirtec Y(string s) => new Belirtec(Tur.Yazi, s);

        public static string Yazi(string s) => "'" + s.Replace("'", "''") + "'";
        public static string Ad(string s) => "\"" + s.Replace("\"", "\"\"") + "\"";

        public static string Metin(Belirtec b)
        {
            switch (b.T)
            {
                case Tur.Yazi: return Yazi(b.S);
                case Tur.Tirnakli: return Ad(b.S);
                case Tur.Kelime: return b.S.StartsWith("#", StringComparison.Ordinal) ? Ad(b.S) : b.S;
                default: return b.S;
            }
        }

        public static string Metin(IList<Belirtec> l)
        {
            var sb = new StringBuilder();
            Belirtec onceki = null;
            foreach (var b in l)
            {
                if (onceki != null && !(b.Isr(".") || b.Isr(",") || b.Isr(")") || onceki.Isr(".") || onceki.Isr("(")))
                    sb.Append(' ');
                sb.Append(Metin(b));
                onceki = b;
            }
            return sb.ToString();
        }

        static bool AdHarfi(char c) => char.IsLetterOrDigit(c) || c == '_' || c == '#' || c == '$' || c == '@';

        public static List<Belirtec> Ayir(string sql)
        {
            var l = new List<Belirtec>();
            int i = 0, n = sql.Length;
            while (i < n)
            {
                char c = sql[i];
                if (char.IsWhiteSpace(c)) { i++; continue; }
                if (c == '-' && i + 1 < n && sql[i + 1] == '-') { while (i < n && sql[i] != '\n') i++; continue; }
                if (c == '/' && i + 1 < n && sql[i + 1] == '*')
                {
                    int d = 0;
                    while (i < n)
                    {
                        if (sql[i] == '/' && i + 1 < n && sql[i + 1] == '*') { d++; i += 2; }
                        else if (sql[i] == '*' && i + 1 < n && sql[i + 1] == '/') { d--; i += 2; if (d == 0) break; }
                        else i++;
                    }
                    continue;
                }
                if ((c == 'N' || c == 'n') && i + 1 < n && sql[i + 1] == '\'') { i++; c = '\''; }
                if (c == '\'')
                {
                    var sb = new StringBuilder(); i++;
                    while (true)
                    {
                        if (i >= n) throw new SqlException(105, "Unclosed quotation mark after the character string '" + sb + "'.");
                        if (sql[i] == '\'') { if (i + 1 < n && sql[i + 1] == '\'') { sb.Append('\''); i += 2; continue; } i++; break; }
                        sb.Append(sql[i++]);
                    }
                    l.Add(new Belirtec(Tur.Yazi, sb.ToString()));
                    continue;
                }
                // Double quotes always delimit an identifier here; SQL Server does so only while
                // QUOTED_IDENTIFIER is ON, and reads them as a string literal when it is OFF.
                if (c == '[' || c == '"')
                {
                    char son = c == '[' ? ']' : '"';
                    var sb = new StringBuilder(); i++;
                    while (true)
                    {
                        if (i >= n) throw new SqlException(105, "Unclosed quotation mark after the identifier '" + sb + "'.");
                        if (sql[i] == son) { if (i + 1 < n && sql[i + 1] == son) { sb.Append(son); i += 2; continue; } i++; break; }
                        sb.Append(sql[i++]);
                    }
                    l.Add(new Belirtec(Tur.Tirnakli, sb.ToString()));
                    continue;
                }
                if (c == '@')
                {
                    int b = i; i++;
                    while (i < n && AdHarfi(sql[i])) i++;
                    l.Add(new Belirtec(Tur.Degisken, sql.Substring(b, i - b)));
                    continue;
                }
                // A binary literal such as 0x1F is not kept as one token here: it splits into the
                // number 0 and the word x1F, whereas T-SQL reads it as a single varbinary
                // constant.
                if (char.IsDigit(c) || (c == '.' && i + 1 < n && char.IsDigit(sql[i + 1])))
                {
                    int b = i;
                    while (i < n && (char.IsDigit(sql[i]) || sql[i] == '.')) i++;
                    if (i < n && (sql[i] == 'e' || sql[i] == 'E') && i + 1 < n && (char.IsDigit(sql[i + 1]) || ((sql[i + 1] == '-' || sql[i + 1] == '+') && i + 2 < n && char.IsDigit(sql[i + 2]))))
                    { i += 2; while (i < n && char.IsDigit(sql[i])) i++; }
                    l.Add(new Belirtec(Tur.Sayi, sql.Substring(b, i - b)));
                    continue;
                }
                if (char.IsLetter(c) || c == '_' || c == '#')
                {
                    int b = i;
                    while (i < n && AdHarfi(sql[i]) && sql[i] != '@') i++;
                    l.Add(new Belirtec(Tur.Kelime, sql.Substring(b, i - b)));
                    continue;
                }
                if (i + 1 < n)
                {
                    var iki = sql.Substring(i, 2);
                    if (iki == "<>" || iki == "!=" || iki == ">=" || iki == "<=" || iki == "+=" || iki == "-=" || iki == "*=" || iki == "/=" || iki == "||" || iki == "!<" || iki == "!>")
                    { l.Add(new Belirtec(Tur.Isaret, iki)); i += 2; continue; }
                }
                l.Add(new Belirtec(Tur.Isaret, c.ToString()));
                i++;
            }
            return l;
        }

        /// <summary>i'deki '(' ile eşleşen ')' indeksi.</summary>
        public static int Kapanis(IList<Belirtec> l, int i)
        {
            int d = 0;
            for (var k = i; k < l.Count; k++)
            {
                if (l[k].Isr("(")) d++;
                else if (l[k].Isr(")")) { d--; if (d == 0) return k; }
            }
            throw new SqlException(102, "Incorrect syntax: missing ')'.");
        }

        /// <summary>Derinlik 0'daki virgüllerden böler.</summary>
        public static List<List<Belirtec>> Bol(IList<Belirtec> l, int bas, int son, string ayrac = ",")
        {
            var r = new List<List<Belirtec>>();
            var cur = new List<Belirtec>();
            int d = 0;
            for (var k = bas; k < son; k++)
            {
                var b = l[k];
                if (b.Isr("(")) d++;
                else if (b.Isr(")")) d--;
                if (d == 0 && b.Isr(ayrac)) { r.Add(cur); cur = new List<Belirtec>(); continue; }
                cur.Add(b);
            }
            if (cur.Count > 0 || r.Count > 0) r.Add(cur);
            return r;
        }
    }
}
