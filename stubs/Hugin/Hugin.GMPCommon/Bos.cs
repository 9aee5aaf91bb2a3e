// Stand-in for Hugin.GMPCommon.dll: the till's Hugin driver (src/Okc/HuginGercek.cs) only checks that the file is
// present next to Hugin.POS.CompactPrinter.FP300.dll and calls nothing in it, so the stand-in holds no members.
