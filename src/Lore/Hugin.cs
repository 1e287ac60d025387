using HarmonyLib;

namespace CreaturesCatch.Lore
{
    /// <summary>
    /// Adds the capture-ball entry to the tutorial texts, once per tutorial instance.
    /// </summary>
    [HarmonyPatch(typeof(Tutorial), "Awake")]
    static class HuginBallText
    {
        static void Postfix(Tutorial __instance)
        {
            // The entry is added only if absent, so the list never holds it twice.
            if (__instance.m_texts.Exists(text => text.m_name == "cc_hugin_ball")) return;
            __instance.m_texts.Add(new Tutorial.TutorialText
            {
                m_name = "cc_hugin_ball", m_topic = "$cc_hugin_topic", m_label = "$cc_hugin_label",
                m_text = "$cc_hugin_text"
            });
        }
    }

    /// <summary>
    /// Shows the capture-ball tutorial when the local player learns the capture ball item.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.AddKnownItem))]
    static class HuginBallTrigger
    {
        static void Postfix(Player __instance, ItemDrop.ItemData item)
        {
            // Only the local player triggers the tutorial, and only when the item is a capture
            // ball.
            if (__instance == Player.m_localPlayer && CreaturesCatch.Ball.CaptureBallItem.IsBall(item))
                __instance.ShowTutorial("cc_hugin_ball", false);
        }
    }
}
