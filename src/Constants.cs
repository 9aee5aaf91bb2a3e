/*
 * Declares plain data holders for bank entries, roles, cashiers and departments, plus a static
 * list of bank and payment-provider names and a check that recognises meal-card names by exact,
 * case-sensitive match.
 */
using System.Collections.Generic;

namespace OblaLin;

public class Bank { public bool Ticket; public string Label = ""; public string Color = "#0a7a12"; public string BkmNo = ""; }

public static class Bkm
{
    /// <summary>Bu ad bir yemek kartı mı?</summary>
    public static bool YemekKarti(string ad) =>
        ad is "Multinet" or "Sodexo" or "Edenred" or "Setcard" or "Metropol" or "Ticket";
    /// <summary>
    /// All six names that YemekKarti accepts also appear in this list, so that check picks out a
    /// subset of it.
    /// </summary>
    public static readonly string[] Bankalar =
        { "Türkiye Garanti Bankası A.Ş.", "Türkiye Halk Bankası A.Ş.", "Türkiye İş Bankası A.Ş.",
          "Türkiye Kalkınma Bankası A.Ş.", "Türkiye Sınai Kalkınma Bankası A.Ş.", "Türkiye Vakıflar Bankası T.A.O.",
          "Yapı ve Kredi Bankası A.Ş.", "T.C. Ziraat Bankası A.Ş.", "Akbank T.A.Ş.", "Denizbank A.Ş.",
          "QNB Bank A.Ş.", "Şekerbank T.A.Ş.", "Anadolubank A.Ş.", "ING Bank A.Ş.", "HSBC Bank A.Ş.",
          "Türk Ekonomi Bankası A.Ş.", "Odeabank A.Ş.", "Fibabanka A.Ş.", "Albaraka Türk Katılım Bankası",
          "Kuveyt Türk Katılım Bankası", "Türkiye Finans Katılım Bankası", "Vakıf Katılım Bankası",
          "Ziraat Katılım Bankası A.Ş.", "Emlak Katılım Bankası", "Mobil Ödeme", "Multinet", "Sodexo",
          "Edenred", "Setcard", "Metropol", "Ticket", "Öde Al", "Test Bankası" };
}

public class Role
{
    public string Name = "";
    /// <summary>
    /// Starts as an empty list, not null, so items can be added without a null check.
    /// </summary>
    public List<int> Perms = new();
    public bool All;
}

public class Cashier
{
    public string Name = "";
    public string Pass = "";
    public string Code = "";
    /// <summary>
    /// Holds a role name as a string with default "R", not a Role object.
    /// </summary>
    public string Role = "R";
}

public class Dept
{
    public int No;
    public string Name = "";
    public decimal Vat;
}
