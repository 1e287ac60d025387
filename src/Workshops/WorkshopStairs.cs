/*
 * Stairs object that links workshop levels, keeping its kind, depth, destination, root position
 * and theme in the networked ZDO. Down stairs can start without a destination. On use, the ZDO
 * owner builds the next level through WorkshopLevels.Create and stores the return position, while
 * other clients ask the owner by RPC and poll until it arrives. Up stairs carry a collider wall
 * behind them. A zero destination means the next level does not exist yet.
 */
using System.Collections;
using System.Globalization;
using System.Linq;
using CreaturesCatch.Text;
using UnityEngine;

namespace CreaturesCatch.Workshops;

public sealed class WorkshopStairs : MonoBehaviour, Hoverable, Interactable
{
    private const string CreateRpc = "cc_stairs_create";
    private const float WaitSeconds = 5;
    internal const int Down = 0;
    internal const int Up = 1;
    internal static readonly int KindKey = "cc_stairs_kind".GetStableHashCode();
    internal static readonly int DepthKey = "cc_stairs_depth".GetStableHashCode();
    internal static readonly int TargetKey = "cc_stairs_target".GetStableHashCode();
    internal static readonly int RootKey = "cc_stairs_root".GetStableHashCode();
    internal static readonly int ThemeKey = "cc_stairs_theme".GetStableHashCode();
    private ZNetView? view;
    /// <summary>
    /// True only while CreateNext runs on this client, so a second request cannot build the same
    /// level twice.
    /// </summary>
    private bool creating;

    public static void Spawn(Vector3 position, Quaternion rotation, bool down, int depth, Vector3 target, Vector3 root, WorkshopTheme theme, bool ghost = false)
    {
        var prefab = WorkshopPrefabs.Prefab(WorkshopPrefabs.StairsName);
        if (prefab == null)
        {
            return;
        }
        // With ghost set, the instance exists only long enough to write its ZDO fields and is
        // destroyed at the end.
        if (ghost)
        {
            ZNetView.StartGhostInit();
        }
        var instance = Instantiate(prefab, position, rotation);
        var zdo = instance.GetComponent<ZNetView>().GetZDO();
        zdo.Set(KindKey, down ? Down : Up);
        zdo.Set(DepthKey, depth);
        zdo.Set(TargetKey, target);
        zdo.Set(RootKey, root);
        zdo.Set(ThemeKey, theme.GeneratorPrefix);
        // Awake ran inside Instantiate, before the kind was set.
        if (!down)
        {
            instance.GetComponent<WorkshopStairs>().AddEntranceWall();
        }
        if (ghost)
        {
            ZNetView.FinishGhostInit();
            Destroy(instance);
        }
    }

    private void Awake()
    {
        view = GetComponent<ZNetView>();
        if (view == null || !view.IsValid())
        {
            return;
        }
        view.Register(CreateRpc, RPC_Create);
        if (view.GetZDO().GetInt(KindKey, Down) == Up)
        {
            AddEntranceWall();
        }
    }

    public string GetHoverName() => GameText.Localize("cc_stairs_name");

    public float GetHoverOffset() => 0;

    public string GetHoverText()
    {
        if (view == null || !view.IsValid())
        {
            return "";
        }
        var zdo = view.GetZDO();
        var depth = zdo.GetInt(DepthKey, 0);
        var key = zdo.GetInt(KindKey, Down) == Down ? "cc_stairs_down" : "cc_stairs_up";
        // The hover shows the destination depth: down stairs at depth 2 read 3, and up stairs at
        // depth 2 read 1.
        return GameText.Localize(key, (depth + (zdo.GetInt(KindKey, Down) == Down ? 1 : -1)).ToString(CultureInfo.InvariantCulture)) + "\n" + Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] ") + GameText.Localize("cc_stairs_use");
    }

    private const string LoreTopic = "$cc_workshop_topic";
    private const string LoreText = "$cc_workshop_text";

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Only the local player's single press counts; other humanoids and held presses are
        // refused.
        if (hold || user != Player.m_localPlayer || view == null || !view.IsValid())
        {
            return false;
        }
        var zdo = view.GetZDO();
        var down = zdo.GetInt(KindKey, Down) == Down;

        if (user is Player player)
        {
            // When the lore text is due, based on direction, depth and whether the topic is
            // already known, this press only shows it and records it as known. The player must use
            // the stairs again to move.
            if (StairsRequests.ShowsLore(down, zdo.GetInt(DepthKey, 0), player.GetKnownTexts().Any(t => t.Key == LoreTopic)))
            {
                if (TextViewer.instance != null)
                {
                    TextViewer.instance.ShowText(TextViewer.Style.Rune, LoreTopic, LoreText, false);
                }
                player.AddKnownText(LoreTopic, LoreText);
                return true;
            }
        }

        switch (StairsRequests.Decide(down, Target() != Vector3.zero, view.IsOwner(), creating))
        {
            case StairsAction.Teleport:
                Go(user);
                break;
            // The owner builds in place. If the destination is still zero afterwards, creation
            // failed and the player is told the way is blocked.
            case StairsAction.Create:
                CreateNext();
                if (Target() != Vector3.zero)
                {
                    Go(user);
                }
                else
                {
                    user.Message(MessageHud.MessageType.Center, GameText.Localize("cc_stairs_blocked"));
                }
                break;
            // A non-owner asks the owner to build, then polls until the destination reaches its
            // copy of the ZDO.
            case StairsAction.Wait:
                if (!view.IsOwner())
                {
                    view.InvokeRPC(CreateRpc);
                }
                StartCoroutine(GoWhenCreated(user));
                break;
            default:
                user.Message(MessageHud.MessageType.Center, GameText.Localize("cc_stairs_blocked"));
                break;
        }
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    private Vector3 Target() => view != null && view.IsValid() ? view.GetZDO().GetVec3(TargetKey, Vector3.zero) : Vector3.zero;

    private void RPC_Create(long sender)
    {
        // Ignored unless this client owns the ZDO, so only one machine builds. Repeated requests
        // after the destination is set, or during a build, do nothing.
        if (view != null && view.IsOwner() && Target() == Vector3.zero && !creating)
        {
            CreateNext();
        }
    }

    private void CreateNext()
    {
        var zdo = view!.GetZDO();
        // The theme is found by the generator prefix stored at spawn; an unknown prefix leaves the
        // stairs without a destination.
        var theme = WorkshopRules.Themes.FirstOrDefault(t => t.GeneratorPrefix == zdo.GetString(ThemeKey, ""));
        if (theme == null)
        {
            return;
        }
        creating = true;
        // The finally clears the flag even when building throws, so later uses are not blocked.
        try
        {
            // The return portal goes on the floor 1.5 m in front of these stairs, lifted 0.3 m.
            var portal = WorkshopLevels.Floor(transform.position + transform.forward * 1.5f) + Vector3.up * 0.3f;
            // The root falls back to these stairs' own position. A zero return position means no
            // level was made, and the destination stays unset.
            var returnPosition = WorkshopLevels.Create(theme, zdo.GetVec3(RootKey, transform.position), zdo.GetInt(DepthKey, 0) + 1, portal);
            if (returnPosition != Vector3.zero)
            {
                zdo.Set(TargetKey, returnPosition);
            }
        }
        finally
        {
            creating = false;
        }
    }

    private IEnumerator GoWhenCreated(Humanoid user)
    {
        // Checks once per frame for up to WaitSeconds, then gives up with the blocked message.
        var until = Time.time + WaitSeconds;
        while (Time.time < until)
        {
            if (Target() != Vector3.zero)
            {
                Go(user);
                yield break;
            }
            yield return null;
        }
        user.Message(MessageHud.MessageType.Center, GameText.Localize("cc_stairs_blocked"));
    }

    private void Go(Humanoid user)
    {
        var zdo = view!.GetZDO();
        var depth = zdo.GetInt(DepthKey, 0);
        StairsScreen.Show(zdo.GetInt(KindKey, Down) == Down ? GameText.Localize("cc_stairs_descending", (depth + 1).ToString(CultureInfo.InvariantCulture)) : GameText.Localize("cc_stairs_returning", (depth - 1).ToString(CultureInfo.InvariantCulture)));
        user.TeleportTo(Target(), user.transform.rotation, true);
    }

    private void AddEntranceWall()
    {
        var wall = new GameObject("CC_EntranceWall");
        wall.transform.SetParent(transform, false);
        var layer = LayerMask.NameToLayer("static_solid");
        wall.layer = layer >= 0 ? layer : 0;
        // Local sizes are divided by the parent's world scale, so the wall ends up 8 by 8 by 0.4
        // m, centred 3 m up and 0.8 m behind the stairs, whatever the prefab's scale.
        var scale = transform.lossyScale;
        wall.transform.localPosition = new Vector3(0, 3 / scale.y, -0.8f / scale.z);
        wall.AddComponent<BoxCollider>().size = new Vector3(8 / scale.x, 8 / scale.y, 0.4f / scale.z);
    }
}
