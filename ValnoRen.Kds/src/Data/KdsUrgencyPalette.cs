/*
 * Picks either the classic or the colorblind palette for urgency colours.
 */
namespace ValnoRen.Data;

public enum KdsUrgencyPalette { Classic, Colorblind }
