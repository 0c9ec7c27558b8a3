/*
 * Reads a TItem's kitchen state, member names, combo members and category without knowing its
 * type; contravariant, so broader implementations fit.
 */
namespace ValnoRen.Kitchen;

using ValnoRen.Data;

public interface IRecallProjection<in TItem>
{
    KitchenState StateOf(TItem item, int index, string memberKey);
    string NameOf(TItem item, string memberKey);
    IReadOnlyList<ComboMember> ComboMembersOf(TItem item);
    string CategoryOf(string itemId);
    bool KeepsCategory(string categoryId);
}
