namespace ValnoRen.Kitchen;

/// <summary>Oshxona amalining qaytarilish sababi.</summary>
public enum KdsActionBlock { StationSignIn, ReprintNoKdsPrinter }
