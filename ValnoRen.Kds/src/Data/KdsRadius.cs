namespace ValnoRen.Data;

/// <summary>Burchaklar shakllari.</summary>
public enum KdsRadius { None, Sm, Md, Lg }
