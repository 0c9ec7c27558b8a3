/*
 * Lists four screen themes: dark, midnight, light and high contrast.
 */
namespace ValnoRen.Data;

public enum KdsTheme { Dark, Midnight, Light, HighContrast }
