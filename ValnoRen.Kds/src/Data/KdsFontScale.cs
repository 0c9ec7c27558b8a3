namespace ValnoRen.Data;

/// <summary>Shrift kattaligi.</summary>
public enum KdsFontScale { Sm, Md, Lg, Xl }
