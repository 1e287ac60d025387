/*
 * Pure rules for what using the workshop stairs does.
 */
namespace CreaturesCatch.Workshops;

public enum StairsAction
{
    Teleport,
    Create,
    Wait,
    Refuse,
}

public static class StairsRequests
{
    /// <summary>
    /// A known target always teleports; otherwise going up is refused, and going down creates only
    /// for an owner not already creating, else waits.
    /// </summary>
    public static StairsAction Decide(bool isDown, bool hasTarget, bool isOwner, bool creating)
    {
        if (hasTarget)
        {
            return StairsAction.Teleport;
        }

        if (!isDown)
        {
            return StairsAction.Refuse;
        }

        return isOwner && !creating ? StairsAction.Create : StairsAction.Wait;
    }

    /// <summary>The fragment is shown over the stairs' down-text on the first descent.</summary>
    public static bool ShowsLore(bool isDown, int depth, bool alreadyRead) =>
        isDown && depth == 1 && !alreadyRead;
}
