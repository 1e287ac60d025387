using System;
using HarmonyLib;
using Jotunn.Managers;

namespace CreaturesCatch.Ball;

/// <summary>
/// ItemDrop's Save and Load, found by name, flush the drop's item data to and from its ZDO.
/// A missing method disables resting and remote catches with a warning rather than throwing.
/// </summary>
internal static class ItemDropAccess
{
    /// <summary>
    /// Looked up once, when the type is first used; a missing method stays null for the whole
    /// session.
    /// </summary>
    private static readonly Action<ItemDrop> SaveMethod = Find("Save");
    private static readonly Action<ItemDrop> LoadMethod = Find("Load");

    public static bool Available => SaveMethod != null && LoadMethod != null;

    /// <summary>
    /// Does nothing when the method was not found; callers check Available first.
    /// </summary>
    public static void Save(ItemDrop drop) => SaveMethod?.Invoke(drop);

    public static void Load(ItemDrop drop) => LoadMethod?.Invoke(drop);

    private static Action<ItemDrop> Find(string name)
    {
        var method = AccessTools.Method(typeof(ItemDrop), name);
        if (method == null)
        {
            Jotunn.Logger.LogWarning($"ItemDrop.{name} not found; ball resting and remote catches are disabled.");
            return null;
        }

        // An open delegate: the ItemDrop becomes the call's first argument, which also reaches a
        // private method.
        return AccessTools.MethodDelegate<Action<ItemDrop>>(method);
    }
}
