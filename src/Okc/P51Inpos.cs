/*
 * Declares a four-value payment-type enum and an invoice contract made of two settable strings.
 */
namespace OblaLin.Okc;


public enum OkcPayType { Nakit, KrediKarti, YemekCeki, Diger }

public interface IOkcFatura
{
    string InvoiceType { get; set; }
    string PendingInvoiceNo { get; set; }
}
