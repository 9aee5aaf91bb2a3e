namespace OblaLin;

/// <summary>
/// Kinds of input field a form can show.
/// </summary>
public enum FT { Text, Num, Password, Select, Check, Multi, Date, Month, Color, Info }
public enum MY { Yan, Ust, UstOrta, Orta }
public enum BK { Key, Primary, Secondary, Tile, Pill, Danger, Success, Ghost, Dark, Warning, Info, Violet, Custom }
public enum MT { Kart, Menu, Mavi, Koyu, Acik, Turuncu, Teal, Kirmizi, KirmiziDolu }
public enum SheetArea { Right, Full, All }
/// <summary>
/// Connection state of the fiscal device as shown on screen. Sim is a distinct fourth state.
/// </summary>
public enum OkcState { Ok, Fail, Connecting, Sim }
