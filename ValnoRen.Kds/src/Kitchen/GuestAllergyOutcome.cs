/*
 * Four outcomes for a guest allergy: absent, set, clear, and drop.
 */
namespace ValnoRen.Kitchen;

public enum GuestAllergyOutcome { Absent, Set, Clear, Drop }
