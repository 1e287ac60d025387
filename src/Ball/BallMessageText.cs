/*
 * Turns a catch reply into the center message the player sees. Caught and failed outcomes pick
 * their key from the reply's flags, and every other outcome falls through to a refusal key. The
 * localizer and the name lookup are passed in as delegates.
 */
using System;
using System.Globalization;
using CreaturesCatch.Catching;
using CreaturesCatch.Text;

namespace CreaturesCatch.Ball;

public static class BallMessageText
{
    public static string ForReply(CatchReply reply, CatchSettings settings,
        Localizer text, Func<string, string> localizeName)
    {
        // The name is resolved once, before the switch; the boss, player, summoned and gone
        // refusals never use it.
        string name = localizeName(reply.TargetName);
        return reply.Outcome switch
        {
            CatchOutcome.Caught => text(reply.Repacked ? "cc_msg_packed" : "cc_msg_caught", name),

            // A creature that breaks free gets a failed catch message, with a shatter hint
            // when the ball broke.
            CatchOutcome.Failed => text(
                reply.BallBroke ? "cc_msg_broke_free_shattered" : "cc_msg_broke_free", name),

            _ => Refusal(reply.Refusal, name, settings, text),
        };
    }

    /// <summary>
    /// The health threshold is multiplied by 100 and shown as a whole number, so 0.35 reads as 35.
    /// An unlisted refusal yields null, which BallMessages.Show skips.
    /// </summary>
    private static string Refusal(CatchRefusal refusal, string name,
        CatchSettings settings, Localizer text) => refusal switch
    {
        CatchRefusal.TooHealthy => text("cc_msg_too_healthy", name,
            Math.Round(settings.HealthThreshold * 100f).ToString(CultureInfo.InvariantCulture)),
        CatchRefusal.Boss => text("cc_msg_boss"),
        CatchRefusal.Player => text("cc_msg_player"),
        CatchRefusal.Summoned => text("cc_msg_summoned"),
        CatchRefusal.Excluded => text("cc_msg_excluded", name),
        CatchRefusal.Gone => text("cc_msg_gone"),
        _ => null,
    };
}
