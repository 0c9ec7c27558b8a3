/*
 * Scopes the shown sources to all of them, or only foreign ones.
 */
namespace ValnoRen.Data;

public enum KdsSourceScope { All, Foreign }
