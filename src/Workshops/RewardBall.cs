using CreaturesCatch.Ball;

namespace CreaturesCatch.Workshops;

/// <summary>What the reward ball in the bottom chest holds.</summary>
public static class RewardBall
{
    /// <summary>
    /// Every reward ball gets the same fixed values. Only the creature prefab differs.
    /// </summary>
    public static BallContents Contents(string prefab) =>
        new(prefab, 3, 1f, 1f);
}
