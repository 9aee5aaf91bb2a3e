/*
 * Declares two small contracts: a background-drawing hook on a Graphics, and an overflow check
 * that reports a name.
 */
using System.Drawing.Drawing2D;
using System.Text.Json;
using System.Text.Json.Serialization;
using OblaLin.Okc;

namespace OblaLin;

public interface IZemin { void ZeminCiz(Graphics g); }

public interface IFitCheck
{
    bool Overflow { get; }
    string FitName { get; }
}
