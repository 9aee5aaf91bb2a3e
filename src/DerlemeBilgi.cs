/*
 * Exposes two compile-time string constants that are copied as literals wherever they are
 * referenced.
 */
namespace OblaLin;

static class DerlemeBilgi
{
    public const string Commit = "e57e15afa133028a2294be85fa537d79a691161a";
    public const string Tarih = "2026-11-30 15:03";
}
