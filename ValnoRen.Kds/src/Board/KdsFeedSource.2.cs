/*
 * Names the two places the board's order feed can come from.
 */
namespace ValnoRen.Board;

public enum KdsFeedSource { Cloud, Bridge }
