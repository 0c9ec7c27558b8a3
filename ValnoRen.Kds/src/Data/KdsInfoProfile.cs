/*
 * Selects between the Prep and Expo information profiles for the screen.
 */
namespace ValnoRen.Data;

public enum KdsInfoProfile { Prep, Expo }
