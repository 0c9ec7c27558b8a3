/*
 * Three live draft modes for the screen: off, immediate, or next.
 */
namespace ValnoRen.Data;

public enum KdsLiveDraftMode { Off, Immediate, Next }
