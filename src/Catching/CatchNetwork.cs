/*
 * Carries a catch attempt across the network: the thrower tags the ball with a fresh request id,
 * remembers it in Requests and sends a request RPC to the target creature. The peer that owns the
 * creature judges the catch, records and destroys a caught creature, and routes an answer back to
 * the sender. The answer is matched by id and applied in one of three ways: to the thrown ball
 * found among live item drops, directly to the item when it arrives before the send returns, or,
 * when ActionFor calls for it, to a new ball dropped at the local player. The pending tag keeps
 * the ball unpickable until the answer clears it.
 */
using System.Collections.Generic;
using System.IO;
using CreaturesCatch.Ball;
using HarmonyLib;

namespace CreaturesCatch.Catching
{
    internal static class CatchNetwork
    {
        /// <summary>
        /// Both sides must use the same names: the request goes to the creature's ZNetView, and the
        /// result is routed back to the requesting peer.
        /// </summary>
        public const string RequestRpc = "CC_RequestCatch";
        public const string ResultRpc  = "CC_CatchResult";

        public const double PendingTimeoutSeconds = 5;

        private const string PendingKey = PendingCatch.Key;

        /// <summary>
        /// This ZDO flag is hashed once and set on a creature when it is caught, so a later request
        /// that still finds the creature is refused as already caught.
        /// </summary>
        private static readonly int CaughtHash = "creaturescatch.caught".GetStableHashCode();

        /// <summary>
        /// This is the client-side record of one outstanding request. InFlight holds the item only
        /// while InvokeRPC runs, EarlyReply keeps an answer that arrived in that window, and
        /// Expired makes the timeout message show only once.
        /// </summary>
        private sealed class Pending
        {
            public Pending(double startedAt) { StartedAt = startedAt; }
            public double StartedAt { get; }
            public ItemDrop.ItemData InFlight { get; set; }
            public CatchReply EarlyReply { get; set; }
            public bool Expired { get; set; }
        }

        /// <summary>
        /// Outstanding requests of this game, by request id. Entries leave when answered, or when
        /// Prune finds them older than PendingCatch.ForgetAfterSeconds.
        /// </summary>
        private static readonly Dictionary<string, Pending> Requests =
            new Dictionary<string, Pending>();

        /// <summary>
        /// Reflected handle to ItemDrop's static instance list. If the field cannot be found it is
        /// null, and FindPendingBall then finds nothing.
        /// </summary>
        private static readonly System.Reflection.FieldInfo InstancesField =
            AccessTools.Field(typeof(ItemDrop), "s_instances");

        // A thrown Catch Ball cannot be picked up until the verdict
        // lands.
        [HarmonyPatch(typeof(ItemDrop), "CanPickup")]
        private static class LockPendingBall
        {
            /// <summary>
            /// Only ever turns an allowed pickup into a refused one, and only while the ball still
            /// carries the pending id that answer handling removes.
            /// </summary>
            private static void Postfix(ItemDrop __instance, ref bool __result)
            {
                if (__result
                    && CaptureBallItem.IsBall(__instance.m_itemData)
                    && __instance.m_itemData.m_customData
                        .ContainsKey(PendingKey))
                {
                    __result = false;
                }
            }
        }

        /// <summary>
        /// Gives the request's start time on the ZNet clock, or null once it has been answered or
        /// pruned.
        /// </summary>
        public static double? StartedAt(string requestId)
        {
            return Requests.TryGetValue(requestId, out var pending)
                ? pending.StartedAt
                : null;
        }

        /// <summary>
        /// Shows a Gone refusal the first time a request is reported expired; later calls and
        /// untracked ids do nothing. The entry stays in Requests, so a late answer can still be
        /// applied.
        /// </summary>
        public static void OnPendingExpired(string requestId)
        {
            if (Requests.TryGetValue(requestId, out var pending) && !pending.Expired)
            {
                pending.Expired = true;
                BallMessages.Show(BallMessages.ForReply(
                    new CatchReply(requestId, CatchOutcome.Refused, CatchRefusal.Gone,
                        false, string.Empty, null, false),
                    CatchConfig.Current));
            }
        }

        /// <summary>
        /// Sends a catch request for target and prepares item, the ball's data, to receive the
        /// answer. Nothing happens when the target lacks a valid network view or there is no ZNet.
        /// </summary>
        public static void Request(Projectile projectile, Character target, ItemDrop.ItemData item)
        {
            var view = target.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || ZNet.instance == null)
            {
                return;
            }

            // An answer that never came must stop holding the ball up.
            Prune(ZNet.instance.GetTimeSeconds());

            // The "N" format gives 32 hex digits without hyphens, one fresh id per throw.
            var requestId = System.Guid.NewGuid().ToString("N");
            // The tag both locks the ball against pickup and lets FindPendingBall find it later by
            // this id.
            item.m_customData[PendingKey] = requestId;
            var pending = new Pending(ZNet.instance.GetTimeSeconds())
            {
                InFlight = item,
            };
            Requests[requestId] = pending;

            // InFlight is cleared in finally, so even if the send throws, later answers take the
            // normal path instead of being parked as early replies.
            try
            {
                view.InvokeRPC(RequestRpc, requestId);
            }
            finally
            {
                pending.InFlight = null;
            }

            // An answer that came back while the request was still being
            // sent is applied to the item directly.
            if (pending.EarlyReply is CatchReply early)
            {
                // This mirrors OnResult but works on the item data instead of a dropped ball. On a
                // break, clearing m_spawnItem leaves the projectile nothing to spawn.
                Requests.Remove(requestId);
                item.m_customData.Remove(PendingKey);
                if (early.Contents != null)
                {
                    BallData.Write(item.m_customData, early.Contents);
                }
                if (early.BallBroke)
                {
                    projectile.m_spawnItem = null;
                }
                BallMessages.Show(BallMessages.ForReply(early, CatchConfig.Current));
            }
        }

        /// <summary>
        /// Ids are gathered first because the dictionary cannot be changed while it is being
        /// enumerated.
        /// </summary>
        private static void Prune(double now)
        {
            var expired = new List<string>();
            foreach (var entry in Requests)
            {
                if (PendingCatch.IsExpired(entry.Value.StartedAt, now, PendingCatch.ForgetAfterSeconds))
                {
                    expired.Add(entry.Key);
                }
            }
            foreach (var id in expired)
            {
                Requests.Remove(id);
            }
        }

        [HarmonyPatch(typeof(Character), "Awake")]
        private static class RegisterRequest
        {
            /// <summary>
            /// Every character's view gets the handler as it wakes, so whichever peer receives the
            /// RPC can judge it; the lambda captures that character.
            /// </summary>
            private static void Postfix(Character __instance)
            {
                var view = __instance.GetComponent<ZNetView>();
                if (view != null)
                {
                    view.Register<string>(RequestRpc, (sender, id) =>
                        OnRequest(__instance, sender, id));
                }
            }
        }

        [HarmonyPatch(typeof(Game), "Start")]
        private static class RegisterResult
        {
            private static void Postfix()
            {
                // Registered on the routed RPC hub at game start, so results reach this peer from
                // whichever peer answers.
                ZRoutedRpc.instance.Register<ZPackage>(ResultRpc, OnResult);
            }
        }

        /// <summary>
        /// Judges a catch where the RPC lands. Not owning the creature, a creature already flagged
        /// as caught, or a dead creature yields a refusal from CatchClaim.Check. Every path answers
        /// the sender with the same request id.
        /// </summary>
        private static void OnRequest(Character target, long sender, string requestId)
        {
            var view = target.GetComponent<ZNetView>();
            var owner = view != null && view.IsValid() && view.IsOwner();
            // The caught flag is read only when this peer owns the creature; otherwise it stays
            // false.
            var alreadyCaught = owner
                && view.GetZDO().GetBool(CaughtHash, false);

            var refusal = CatchClaim.Check(
                owner,
                alreadyCaught,
                target.IsDead());

            var targetName = TargetName(target);

            if (refusal != CatchRefusal.None)
            {
                Reply(sender, new CatchReply(requestId, CatchOutcome.Refused,
                    refusal, false, targetName, null));
                return;
            }

            var snapshot = CatchTargets.From(target);
            var result = CatchRules.Resolve(snapshot, CatchConfig.Current,
                UnityEngine.Random.value, UnityEngine.Random.value);

            // Chance is a fraction, so 0.347 logs as 35%.
            Jotunn.Logger.LogInfo(
                $"Catch {snapshot.PrefabName}: {result.Outcome} {result.Refusal} "
                + $"chance {System.Math.Round(result.Chance * 100f)}%");

            if (result.Outcome != CatchOutcome.Caught)
            {
                Reply(sender, new CatchReply(requestId, result.Outcome,
                    result.Refusal, result.BallBroke, targetName, null));
                return;
            }

            // From here the catch is final. Contents are taken from the live creature before it is
            // flagged and destroyed, and tamed name and author are recorded only for tameable
            // creatures, null otherwise.
            var targetZdo = view.GetZDO();
            var tameable = target.GetComponent<Tameable>() != null;
            var contents = new BallContents(
                snapshot.PrefabName,
                target.GetLevel(),
                target.GetHealth(),
                target.GetMaxHealth(),
                ZNet.instance.GetTimeSeconds(),
                tameable ? targetZdo.GetString(ZDOVars.s_tamedName, "") : null,
                tameable ? targetZdo.GetString(ZDOVars.s_tamedNameAuthor, "") : null);

            // Set before Destroy so any further request that still reaches this creature is
            // refused.
            targetZdo.Set(CaughtHash, true);

            var saddleHolder = target.GetComponent<Tameable>();
            if (saddleHolder != null)
            {
                // The saddle is dropped at the creature's position before the object is destroyed.
                saddleHolder.DropSaddle(target.transform.position);
            }

            ZNetScene.instance.Destroy(target.gameObject);

            // A caught reply never reports a broken ball; Repacked carries whether the creature
            // was tamed.
            Reply(sender, new CatchReply(requestId, CatchOutcome.Caught,
                CatchRefusal.None, false, targetName, contents, snapshot.IsTamed));
        }

        /// <summary>
        /// Applies an answer on the thrower. Unparseable replies and ids no longer in Requests are
        /// dropped, and an answer that arrives while Request is still sending is parked for Request
        /// to apply.
        /// </summary>
        private static void OnResult(long sender, ZPackage package)
        {
            var reply = CatchReply.FromData(Read(package));
            if (reply == null || !Requests.TryGetValue(reply.RequestId, out var pending))
            {
                return;
            }

            if (pending.InFlight != null)
            {
                pending.EarlyReply = reply;
                return;
            }

            // Removed before applying, so a duplicate answer for the same id is ignored.
            Requests.Remove(reply.RequestId);

            BallMessages.Show(BallMessages.ForReply(reply, CatchConfig.Current));

            var ball = FindPendingBall(reply.RequestId);

            // The outcome, together with whether the thrown ball still exists, chooses between
            // spawning a filled ball, ignoring the answer, or updating the found ball.
            switch (PendingCatch.ActionFor(reply.Outcome, ball != null))
            {
                case ReplyAction.SpawnFilledBall:
                    SpawnFilledBall(reply.Contents);
                    break;

                case ReplyAction.Ignore:
                    break;

                default:
                    var view = ball.GetComponent<ZNetView>();
                    if (view == null || !view.IsValid())
                    {
                        return;
                    }
                    view.ClaimOwnership();

                    // Another game may have added to the ball's data
                    // since this side last read it.
                    ItemDropAccess.Load(ball);
                    if (reply.BallBroke)
                    {
                        // A broken ball is destroyed whole, pending tag included.
                        ZNetScene.instance.Destroy(ball.gameObject);
                    }
                    else
                    {
                        var data = ball.m_itemData.m_customData;
                        // Removing the pending id lifts the LockPendingBall block on pickup.
                        data.Remove(PendingKey);

                        if (reply.Contents != null)
                        {
                            BallData.Write(data, reply.Contents);
                        }
                        ItemDropAccess.Save(ball);
                    }
                    break;
            }
        }

        // When the thrown ball can no longer be found, the monster is
        // not lost: a Filled Catch Ball appears at the thrower's feet
        // and the catch is reported late.
        private static void SpawnFilledBall(BallContents contents)
        {
            // Clones the prefab's item data so the prefab itself is not changed, writes the
            // contents, and drops one ball a unit above the local player. Without the prefab or a
            // local player it only logs, and the contents are placed nowhere.
            var prefab = ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab(CaptureBallItem.ItemName)
                : null;
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;

            if (drop == null || Player.m_localPlayer == null)
            {
                Jotunn.Logger.LogWarning(
                    $"Late catch answer: cannot spawn a ball for {contents}.");
                return;
            }

            var item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            BallData.Write(item.m_customData, contents);

            var position = Player.m_localPlayer.transform.position + UnityEngine.Vector3.up;
            ItemDrop.DropItem(item, 1, position,
                UnityEngine.Quaternion.identity);
            Jotunn.Logger.LogWarning(
                $"Late catch answer: dropped a new ball with {contents} at the thrower.");
        }

        /// <summary>
        /// Linear scan of all live item drops for a ball tagged with this id; returns the first
        /// match or null.
        /// </summary>
        private static ItemDrop FindPendingBall(string requestId)
        {
            var instances = InstancesField?.GetValue(null) as List<ItemDrop>;
            if (instances == null)
            {
                return null;
            }
            foreach (var drop in instances)
            {
                if (drop != null && CaptureBallItem.IsBall(drop.m_itemData)
                    && drop.m_itemData.m_customData.TryGetValue(PendingKey, out var id)
                    && id == requestId)
                {
                    return drop;
                }
            }
            return null;
        }

        /// <summary>
        /// Prefers a non-blank tamed name from a tameable creature's ZDO, falling back to m_name.
        /// </summary>
        private static string TargetName(Character target)
        {
            var view = target.GetComponent<ZNetView>();
            var name = target.GetComponent<Tameable>() != null
                && view != null && view.IsValid()
                ? view.GetZDO().GetString(ZDOVars.s_tamedName, "")
                : string.Empty;
            return string.IsNullOrWhiteSpace(name) ? target.m_name : name;
        }

        /// <summary>
        /// Writes a count and then key and value pairs, the exact order Read expects.
        /// </summary>
        private static void Reply(long sender, CatchReply reply)
        {
            var package = new ZPackage();
            var data = reply.ToData();
            package.Write(data.Count);
            foreach (var pair in data)
            {
                package.Write(pair.Key);
                package.Write(pair.Value);
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, ResultRpc, package);
        }

        /// <summary>
        /// Returns whatever pairs were read before a failure, with a repeated key keeping its last
        /// value. FromData then rejects the result if required keys are missing.
        /// </summary>
        private static Dictionary<string, string> Read(ZPackage package)
        {
            var data = new Dictionary<string, string>();
            try
            {
                var count = package.ReadInt();
                for (var i = 0; i < count; i++)
                {
                    data[package.ReadString()] = package.ReadString();
                }
            }
            // A truncated or oversized payload must end the read, not
            // throw out of an RPC handler.
            catch (System.Exception error) when (error is IOException
                || error is System.FormatException
                || error is System.ArgumentException
                || error is System.IndexOutOfRangeException)
            {
            }
            return data;
        }
    }
}
