namespace ValnoRen.Board;

/// <summary>Oshxona maydonining manbalari.</summary>
public enum KdsFeedSource { Cloud, Bridge }
