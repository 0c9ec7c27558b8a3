/*
 * Chooses whether dish allergens show only on a guest allergy or always.
 */
namespace ValnoRen.Data;

public enum KdsDishAllergensMode { OnGuestAllergy, Always }
