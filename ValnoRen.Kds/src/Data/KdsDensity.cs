namespace ValnoRen.Data;

/// <summary>Kartochkalar zichligi.</summary>
public enum KdsDensity { Comfortable, Compact }
