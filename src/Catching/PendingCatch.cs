namespace CreaturesCatch.Catching
{
    public enum ReplyAction
    {
        Ignore,
        ApplyToBall,
        SpawnFilledBall
    }

    /// <summary>
    /// A throw, from the moment the ball hits a creature to the moment the catch
    /// resolves. Stored on the ball's ZDO, which is what ties the two together.
    /// </summary>
    public static class PendingCatch
    {
        public const string Key = "creaturescatch.pending";

        /// <summary>Long enough to outlast a slow ping, short enough that a lost reply cannot matter.</summary>
        public const double ForgetAfterSeconds = 120;

        /// <summary>
        /// A dropped reply stays on the ball's ZDO, which is shared by everyone who
        /// can see it. Left alone, the next ball that hits something would inherit
        /// it.
        /// </summary>
        public static bool IsExpired(double? startedAt, double now, double timeoutSeconds)
        {
            // No start time counts as expired, so a pending entry without one is never honoured.
            if (startedAt is not { } begun)
                return true;

            double age = now - begun;

            // A negative or NaN age also counts as expired. With a start of 100, now 220 and a
            // timeout of 120, the age is 120 and the entry is expired.
            return !(age >= 0) || age >= timeoutSeconds;
        }

        public static ReplyAction ActionFor(CatchOutcome outcome, bool ballFound)
        {
            // When the ball is gone, only a catch is kept, by spawning a filled ball. Refusals and
            // misses are dropped.
            if (!ballFound)
                return outcome == CatchOutcome.Caught ? ReplyAction.SpawnFilledBall : ReplyAction.Ignore;

            return ReplyAction.ApplyToBall;
        }
    }
}
