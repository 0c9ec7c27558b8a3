/*
 * Distinguishes the two board modes, kitchen and expo.
 */
namespace ValnoRen.Repo;

public enum KdsMode { Kitchen, Expo }
