/*
 * Declares shared enums for field kinds, layout, button and theme styles, sheet areas and device
 * state.
 */
namespace OblaLin;

/// <summary>
/// Number = Num is an alias with the same value, so the two names compare equal.
/// </summary>
public enum FT { Text, Num, Password, Select, Check, Multi, Date, Month, Color, Info, Number = Num }
public enum MY { Yan, Ust, UstOrta, Orta, Sol }
/// <summary>
/// Default = Key is likewise an alias, so an unset BK value equals both Key and Default.
/// </summary>
public enum BK { Key, Primary, Secondary, Tile, Pill, Danger, Success, Ghost, Dark, Warning, Info, Violet, Custom, Plain, Squar, Default = Key }
public enum MT { Kart, Menu, Mavi, Koyu, Acik, Turuncu, Teal, Kirmizi, KirmiziDolu, Yesil }
public enum SheetArea { Right, Full, All }
public enum OkcState { Ok, Fail, Connecting, Sim }
