/*
 * Shows a message in the local player's center HUD and builds catch messages with the game's own
 * text lookups.
 */
using CreaturesCatch.Catching;
using CreaturesCatch.Text;

namespace CreaturesCatch.Ball;

internal static class BallMessages
{
    public static void Show(string message)
    {
        // A null message, or no local player, shows nothing.
        if (message != null && Player.m_localPlayer != null)
        {
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, message);
        }
    }

    /// <summary>The center message for a catch outcome.</summary>
    public static string ForReply(CatchReply reply, CatchSettings settings) =>
        BallMessageText.ForReply(reply, settings, GameText.Localize, GameText.Name);
}
