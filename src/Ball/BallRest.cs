using System.Collections.Generic;
using CreaturesCatch.Catching;
using CreaturesCatch.Text;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace CreaturesCatch.Ball;

/// <summary>
/// Lives on every dropped ball. Every five seconds the owner reloads the ball's data, clears an
/// expired pending catch and, in warmth, heals the creature.
/// </summary>
public sealed class BallRest : MonoBehaviour
{
    private const float TickSeconds = 5f;
    private const float FallbackCoverPercentage = 0.5f;

    /// <summary>
    /// Shared by all balls and read once on first use; it is never refreshed afterwards.
    /// </summary>
    private static float? eggCoverPercentage;

    /// <summary>
    /// Read once from the game's own hatching rule, so balls and chickens can never
    /// disagree about where warmth is.
    /// </summary>
    public static float EggCoverPercentage => eggCoverPercentage ??= ReadEggCoverPercentage();

    private ItemDrop itemDrop;
    private ZNetView view;
    private double? lastTick;

    /// <summary>A ball rests inside a fire's warmth, under a roof with enough cover.</summary>
    public bool CanRest()
    {
        Vector3 position = transform.position;
        // The effect bit alone is not "indoors": the area may be taller than the hut,
        // so the game's roof check decides as well.
        if (EffectArea.IsPointInsideArea(position, EffectArea.Type.Heat, 0.5f) == null)
        {
            return false;
        }

        // The ball must meet the same cover fraction the game asks of a hatching egg.
        Cover.GetCoverForPoint(position, out float coverPercentage, out bool underRoof, 0.1f);
        return underRoof && coverPercentage >= EggCoverPercentage;
    }

    private void Awake()
    {
        itemDrop = GetComponent<ItemDrop>();
        view = GetComponent<ZNetView>();

        // The first tick comes five seconds after the ball appears, then every five seconds.
        InvokeRepeating(nameof(Tick), TickSeconds, TickSeconds);
    }

    private void Tick()
    {
        // Without ItemDrop's Save and Load found by reflection, the ball never heals and never
        // clears a pending catch.
        if (itemDrop == null || view == null || !view.IsValid() || ZNet.instance == null
            || !ItemDropAccess.Available)
        {
            return;
        }

        bool mine = view.IsOwner();
        if (mine)
        {
            // Progress healed on the other side arrives between ticks; our copy must be
            // current before we add to it, or a heal would be written over another.
            ItemDropAccess.Load(itemDrop);
            ClearExpiredPending(itemDrop);
        }

        // The environment check comes after the reload and the pending check, so those still run
        // when EnvMan is missing.
        if (EnvMan.instance == null)
        {
            return;
        }

        // Only the owner reads contents or checks warmth; other clients still advance the clock,
        // but with no contents they never heal.
        var contents = mine ? BallData.Read(itemDrop.m_itemData.m_customData) : null;
        var tick = RestClock.Advance(lastTick, ZNet.instance.GetTimeSeconds(), mine,
            hasContents: contents != null, resting: mine && CanRest());
        lastTick = tick.LastTick;
        if (contents == null || tick.Elapsed <= 0)
        {
            return;
        }

        var healed = RestHealing.Heal(contents, tick.Elapsed, RestConfig.HealthPerHour,
            EnvMan.instance.m_dayLengthSec);
        // Heal returns the same instance when nothing changed, so identity decides whether to
        // write and save.
        if (!ReferenceEquals(healed, contents))
        {
            BallData.Write(itemDrop.m_itemData.m_customData, healed);
            // Saving pushes the healed data to the drop's ZDO.
            ItemDropAccess.Save(itemDrop);
        }
    }

    /// <summary>
    /// A pending catch whose tag has expired is cleared from the ball and reported to the
    /// catch network, so a ball is not left claimed when the catch never finished.
    /// </summary>
    private static void ClearExpiredPending(ItemDrop drop)
    {
        var data = drop.m_itemData.m_customData;
        if (!data.TryGetValue(PendingCatch.Key, out var raw))
        {
            return;
        }

        // The expiry limit is checked against ZNet time, which is in seconds.
        if (PendingCatch.IsExpired(CatchNetwork.StartedAt(raw), ZNet.instance.GetTimeSeconds(),
                CatchNetwork.PendingTimeoutSeconds))
        {
            // The tag is removed and saved before the network is told, so the ball is already
            // unclaimed when that report goes out.
            data.Remove(PendingCatch.Key);
            ItemDropAccess.Save(drop);
            CatchNetwork.OnPendingExpired(raw);
        }
    }

    private static float ReadEggCoverPercentage()
    {
        var egg = PrefabManager.Instance.GetPrefab("ChickenEgg");
        var eggGrow = egg != null ? egg.GetComponent<EggGrow>() : null;
        if (eggGrow == null)
        {
            // P0 prints the 0.5 fallback as a whole percent, 50.
            Jotunn.Logger.LogWarning("ChickenEgg prefab not found; "
                + $"resting balls need {FallbackCoverPercentage:P0} cover.");
            return FallbackCoverPercentage;
        }

        return eggGrow.m_requireCoverPercentige;
    }
}

/// <summary>
/// A hurt creature's ball tells on hover whether it is resting in warmth or still needs it.
/// </summary>
[HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.GetHoverText))]
internal static class BallRestHover
{
    private static void Postfix(ItemDrop __instance, ref string __result)
    {
        if (!CaptureBallItem.IsBall(__instance.m_itemData))
        {
            return;
        }

        // No status row on an empty or an unhurt ball.
        var data = BallData.Read(__instance.m_itemData.m_customData);
        // A null maximum means unknown health, which gets no row either.
        if (data?.MaxHealth == null || data.Health >= data.MaxHealth.Value)
        {
            return;
        }

        var rest = __instance.GetComponent<BallRest>();
        if (rest != null)
        {
            __result += "\n" + GameText.Localize(rest.CanRest() ? "cc_hover_resting" : "cc_hover_needs_warmth");
        }
    }
}
