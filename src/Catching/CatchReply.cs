/*
 * Turns a catch answer into flat string pairs for the network and back again. ToData writes the
 * reply's own keys, plus BallData's keys when contents are present, into one dictionary. FromData
 * reads them back and rejects anything without a usable id, outcome or refusal, or anything that
 * claims a catch without readable contents.
 */
using System.Collections.Generic;
using CreaturesCatch.Ball;

namespace CreaturesCatch.Catching
{
    /// <summary>
    /// The answer to a catch request, carried by a routed RPC.
    /// </summary>
    public sealed record CatchReply(
        string RequestId,
        CatchOutcome Outcome,
        CatchRefusal Refusal,
        bool BallBroke,
        string TargetName,
        BallContents Contents,
        bool Repacked = false)
    {
        private const string IdKey = "reply.id";
        private const string OutcomeKey = "reply.outcome";
        private const string RefusalKey = "reply.refusal";
        private const string BrokeKey = "reply.broke";
        private const string NameKey = "reply.name";
        private const string RepackedKey = "reply.repacked";

        public IDictionary<string, string> ToData()
        {
            // Booleans travel as "1" or "0", and enums travel by name.
            var data = new Dictionary<string, string>
            {
                [IdKey] = RequestId,
                [OutcomeKey] = Outcome.ToString(),
                [RefusalKey] = Refusal.ToString(),
                [BrokeKey] = BallBroke ? "1" : "0",
                [NameKey] = TargetName,
                [RepackedKey] = Repacked ? "1" : "0",
            };

            if (Contents != null)
            {
                // Contents share this dictionary, so BallData keys must not collide with the reply
                // keys.
                BallData.Write(data, Contents);
            }

            return data;
        }

        /// <summary>
        /// Parses the reply written by <see cref="ToData"/>. Null when
        /// the data is malformed, names no request, outcome or refusal,
        /// or claims a catch without carrying what a ball needs.
        /// </summary>
        public static CatchReply FromData(IReadOnlyDictionary<string, string> data)
        {
            if (!data.TryGetValue(IdKey, out var id) || string.IsNullOrEmpty(id))
            {
                return null;
            }
            // IsDefined is needed because TryParse also accepts numbers, so "42" would otherwise
            // parse into an outcome with no named value.
            if (!data.TryGetValue(OutcomeKey, out var rawOutcome)
                || !System.Enum.TryParse<CatchOutcome>(rawOutcome, out var outcome)
                || !System.Enum.IsDefined(typeof(CatchOutcome), outcome))
            {
                return null;
            }
            if (!data.TryGetValue(RefusalKey, out var rawRefusal)
                || !System.Enum.TryParse<CatchRefusal>(rawRefusal, out var refusal)
                || !System.Enum.IsDefined(typeof(CatchRefusal), refusal))
            {
                return null;
            }

            // Contents are read whatever the outcome but kept only for Caught, so stray ball keys
            // on a miss are dropped.
            var contents = BallData.Read(data);
            if (outcome == CatchOutcome.Caught && contents == null)
            {
                return null;
            }

            // Only the exact string "1" counts as true. A missing flag gives false, and a missing
            // name gives the empty string.
            var brokeOnMiss = data.TryGetValue(BrokeKey, out var rawBroke) && rawBroke == "1";
            var name = data.TryGetValue(NameKey, out var rawName) ? rawName : string.Empty;
            var repacked = data.TryGetValue(RepackedKey, out var rawRepack)
                && rawRepack == "1";
            return new CatchReply(id, outcome, refusal, brokeOnMiss,
                name, outcome == CatchOutcome.Caught ? contents : null, repacked);
        }
    }
}
