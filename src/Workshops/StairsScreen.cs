/*
 * Show stores a text and the time it was set. On each call while the local player is in a teleport
 * with its animation, the Hud.UpdateBlackScreen postfix hides the usual progress indicator and
 * shows a full-screen picture with that text. It builds the overlay under the loading screen the
 * first time it is needed. Once no teleport is shown and over a second has passed, the text is
 * dropped and the overlay hidden.
 */
using CreaturesCatch.Lore;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CreaturesCatch.Workshops;

/// <summary>
/// Shows its picture and text over the normal teleport black screen, in the
/// loading screen's own art and layout.
/// </summary>
public static class StairsScreen
{
    private static string? _text;
    private static float _since;
    private static GameObject? _overlay;
    private static TMP_Text? _label;

    public static void Show(string text)
    {
        _text = text;
        _since = Time.time;
    }

    private static void Build(Hud hud)
    {
        var image = FragmentItems.LoadTexture("CreaturesCatch.stairs_loading.jpg");
        // Without the picture no overlay is made, so the patch tries again on its next call.
        if (image == null)
        {
            return;
        }

        _overlay = new GameObject("CC_StairsScreen", typeof(RectTransform));
        var overlay = (RectTransform)_overlay.transform;
        overlay.SetParent(hud.m_loadingScreen.transform, false);
        // Anchors from 0 to 1 with zero offsets stretch the overlay over the whole loading screen.
        overlay.anchorMin = Vector2.zero;
        overlay.anchorMax = Vector2.one;
        overlay.offsetMin = Vector2.zero;
        overlay.offsetMax = Vector2.zero;

        var background = _overlay.AddComponent<Image>();
        background.sprite = Sprite.Create(
            image, new Rect(0, 0, image.width, image.height), new Vector2(0.5f, 0.5f));
        background.preserveAspect = false;

        // The loading screen's own tip text - font, outline and colour.
        var tip = Object.Instantiate(hud.m_loadingTip.gameObject, overlay, false);
        tip.SetActive(true);
        var rect = (RectTransform)tip.transform;
        // Bottom-anchored across the full width, 80 units tall and lifted 80 units off the bottom
        // edge.
        rect.anchorMin = new Vector2(0f, 0f);
        rect.anchorMax = new Vector2(1f, 0f);
        rect.pivot = new Vector2(0.5f, 0f);
        rect.anchoredPosition = new Vector2(0f, 80f);
        rect.sizeDelta = new Vector2(0f, 80f);
        _label = tip.GetComponent<TMP_Text>();
        _label.alignment = TextAlignmentOptions.Center;
        _label.fontSize = 42f;
    }

    /// <summary>Swaps the down-text for the picture during the teleport's fade.</summary>
    [HarmonyPatch(typeof(Hud), nameof(Hud.UpdateBlackScreen))]
    private static class SwapTeleportScreen
    {
        private static void Postfix(Hud __instance)
        {
            var player = Player.m_localPlayer;
            var animating = _text is not null
                && player != null
                && player.IsTeleporting()
                && player.ShowTeleportAnimation();

            // The text is dropped once no teleport is shown and a second has passed since it was set.
            if (_text is not null && !animating && Time.time - _since > 1f)
            {
                // The one-second grace lets a text set just before the teleport starts survive
                // until the animation begins.
                _text = null;
            }

            if (!animating)
            {
                if (_overlay != null)
                {
                    _overlay.SetActive(false);
                }

                return;
            }

            if (_overlay == null)
            {
                Build(__instance);
            }

            if (_overlay == null)
            {
                return;
            }

            // The vanilla progress indicator is hidden so only the picture and text show.
            __instance.m_teleportingProgress.SetActive(false);
            _overlay.SetActive(true);
            if (_label != null)
            {
                _label.text = _text;
            }
        }
    }
}
