using System.Collections.Generic;

namespace CreaturesCatch.Ball;

/// <summary>
/// Plain name and amount pairs, so the recipe holds no Jotunn types until AddItem converts them.
/// </summary>
public static class BallRecipe
{
    public const int MinStationLevel = 1;

    /// <summary>
    /// The ball's crafting materials as item name and amount, converted to Jotunn
    /// requirements when the item is added.
    /// </summary>
    public static IReadOnlyList<(string item, int amount)> Requirements { get; } =
        System.Array.AsReadOnly(new (string item, int amount)[]
        {
            ("BlackCore", 1),
            ("Ooze", 3),
            ("Crystal", 2)
        });
}
