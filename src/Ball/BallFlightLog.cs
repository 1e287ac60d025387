/*
 * Logs a capture ball's flight from its owner's side: the throw, a loss of ownership during
 * flight, and whether the projectile had recorded a hit when it is destroyed. A Harmony postfix on
 * Projectile.Setup calls OnThrown only for projectiles whose spawn item is a capture ball and that
 * carry this component. Until then thrown is false, so FixedUpdate and OnDestroy do nothing. The
 * hit flag is read from a private field through reflection.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CreaturesCatch.Ball
{
    /// <summary>
    /// What a ball's owner thinks is happening to it.
    ///
    /// Logs the throw, a loss of ownership while in flight, and whether the ball
    /// registered a hit by the time it is destroyed. A log that finishes with
    /// hit = False means the hit never counted.
    /// </summary>
    public sealed class BallFlightLog : MonoBehaviour
    {
        /// <summary>
        /// The field is looked up once. If it cannot be found, this is null and every flight logs
        /// hit False.
        /// </summary>
        private static readonly FieldInfo DidHitField = AccessTools.Field(typeof(Projectile), "m_didHit");

        private Projectile projectile;
        private ZNetView view;

        private bool thrown;
        private bool lostOwner;
        private float thrownAt;
        private Vector3 thrownFrom;

        [HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
        private static class SetupPatch
        {
            private static void Postfix(Projectile __instance)
            {
                if (!CaptureBallItem.IsBall(__instance.m_spawnItem))
                    return;

                if (__instance.TryGetComponent(out BallFlightLog log))
                    log.OnThrown();
            }
        }

        private void Awake()
        {
            projectile = GetComponent<Projectile>();
            view = GetComponent<ZNetView>();
        }

        public void OnThrown()
        {
            thrown = true;
            thrownAt = Time.time;
            thrownFrom = transform.position;

            // Awake cached the projectile. If there is none, the log reports the item as missing
            // and the contents as empty.
            ItemDrop.ItemData item = projectile != null ? projectile.m_spawnItem : null;
            BallContents contents = item != null ? BallData.Read(item.m_customData) : null;

            Jotunn.Logger.LogInfo(
                $"Capture ball thrown: {contents?.ToString() ?? "empty"}, " +
                $"item {(item != null ? "set" : "missing")}, {OwnerText()}");
        }

        private void FixedUpdate()
        {
            if (!thrown || lostOwner || view == null || !view.IsValid())
                return;

            if (!view.IsOwner())
            {
                // Setting the flag before logging makes FixedUpdate return early afterwards, so
                // the warning appears at most once per flight.
                lostOwner = true;

                Jotunn.Logger.LogWarning(
                    $"Capture ball lost ownership in flight: {OwnerText()}");
            }
        }

        private void OnDestroy()
        {
            if (!thrown || projectile == null)
                return;

            object field = DidHitField?.GetValue(projectile);
            // The "is true" pattern treats a null or non-bool value as no hit.
            bool hit = field is true;

            string summary =
                $"Capture ball flight ended: hit {hit}, after {Time.time - thrownAt:0.00}s, " +
                $"ttl left {projectile.m_ttl:0.00}, from {thrownFrom} to {transform.position}, " +
                $"{OwnerText()}";

            // A flight that ends without a hit is logged as a warning.
            if (hit)
                Jotunn.Logger.LogInfo(summary);
            else
                Jotunn.Logger.LogWarning(summary);
        }

        private string OwnerText()
        {
            if (view == null || !view.IsValid())
                return "no network view";

            ZDO zdo = view.GetZDO();

            // Showing the ZDO owner next to the local session ID shows whether this client was the
            // owner.
            return $"owner {zdo.GetOwner()} (me {ZDOMan.GetSessionID()}), persistent {zdo.Persistent}";
        }
    }
}
