/*
 * Converts the contents of a filled ball to and from a string dictionary of custom item data, and
 * erases them again. Read parses every value with the invariant culture. It returns null when the
 * prefab, level or health is missing, unparsable or out of range, but an invalid maximum health,
 * fill time, name or author is simply left null. Write always sets the three required keys and
 * either sets or removes each optional one. Clear removes all seven keys. On both read and write,
 * a name author is kept only together with a name.
 */
using System.Collections.Generic;
using System.Globalization;

namespace CreaturesCatch.Ball
{
    /// <summary>
    /// Who is inside a ball, and how badly they are hurt.
    /// </summary>
    public sealed record BallContents(
        string PrefabName,
        int Level,
        float Health,
        float? MaxHealth = null,
        double? FilledAt = null,
        string Name = null,
        string NameAuthor = null);

    /// <summary>
    /// The ball's ItemData.m_customData, i.e. the values a filled ball is made of.
    /// Kept free of game types so the round trip can be tested on its own.
    /// </summary>
    public static class BallData
    {
        /// <summary>
        /// Clear removes exactly these seven keys, so a new key has to be added there as well as in
        /// Read and Write.
        /// </summary>
        private const string PrefabKey = "creaturescatch.prefab";
        private const string LevelKey = "creaturescatch.level";
        private const string HealthKey = "creaturescatch.health";
        private const string MaxHealthKey = "creaturescatch.maxhealth";
        private const string FilledAtKey = "creaturescatch.filledat";
        private const string NameKey = "creaturescatch.name";
        private const string NameAuthorKey = "creaturescatch.nameauthor";

        /// <returns>null when the ball is empty or damaged</returns>
        public static BallContents Read(IReadOnlyDictionary<string, string> data)
        {
            // A null dictionary reads as an empty ball instead of throwing.
            if (data == null)
                return null;

            if (!data.TryGetValue(PrefabKey, out string prefab) || string.IsNullOrWhiteSpace(prefab))
                return null;

            // NumberStyles.Integer accepts "3" but rejects "3.0", and a rejected level makes the
            // whole read return null.
            if (!data.TryGetValue(LevelKey, out string levelText) ||
                !int.TryParse(levelText, NumberStyles.Integer, CultureInfo.InvariantCulture, out int level))
                return null;

            if (!data.TryGetValue(HealthKey, out string healthText) ||
                !float.TryParse(healthText, NumberStyles.Float, CultureInfo.InvariantCulture, out float health))
                return null;

            // Ranges are checked after parsing, so a level of 0 or a health of 0, a negative
            // value, NaN or infinity rejects the ball.
            if (level < 1 || !IsPositiveFinite(health))
                return null;

            // A bad maximum health does not fail the read: both "-5" and "abc" just leave
            // MaxHealth null.
            float? maxHealth = data.TryGetValue(MaxHealthKey, out string maxText) &&
                               float.TryParse(maxText, NumberStyles.Float, CultureInfo.InvariantCulture,
                                   out float parsedMax) &&
                               IsPositiveFinite(parsedMax)
                ? parsedMax
                : null;

            // Zero and negative fill times are kept; only NaN and the infinities are discarded.
            double? filledAt = data.TryGetValue(FilledAtKey, out string filledText) &&
                               double.TryParse(filledText, NumberStyles.Float, CultureInfo.InvariantCulture,
                                   out double parsedFilled) &&
                               !double.IsNaN(parsedFilled) && !double.IsInfinity(parsedFilled)
                ? parsedFilled
                : null;

            string name = data.TryGetValue(NameKey, out string parsedName) && !string.IsNullOrWhiteSpace(parsedName)
                ? parsedName
                : null;

            // An author is read only when a name survived, so an author stored without a name is
            // ignored.
            string nameAuthor = name != null && data.TryGetValue(NameAuthorKey, out string parsedAuthor) &&
                                !string.IsNullOrWhiteSpace(parsedAuthor)
                ? parsedAuthor
                : null;

            return new BallContents(prefab, level, health, maxHealth, filledAt, name, nameAuthor);
        }

        /// <summary>
        /// Write does not check contents, which must be non-null, and it does not validate values;
        /// a Level of 0 written here makes Read return null afterwards.
        /// </summary>
        public static void Write(IDictionary<string, string> data, BallContents contents)
        {
            data[PrefabKey] = contents.PrefabName;
            data[LevelKey] = contents.Level.ToString(CultureInfo.InvariantCulture);
            data[HealthKey] = contents.Health.ToString(CultureInfo.InvariantCulture);

            // Removing the key when the value is null stops an earlier fill's maximum health from
            // being read back with the new contents.
            if (contents.MaxHealth is { } maxHealth)
                data[MaxHealthKey] = maxHealth.ToString(CultureInfo.InvariantCulture);
            else
                data.Remove(MaxHealthKey);

            // The "R" format writes the double so that double.TryParse in Read gets the same value
            // back.
            if (contents.FilledAt is { } filledAt)
                data[FilledAtKey] = filledAt.ToString("R", CultureInfo.InvariantCulture);
            else
                data.Remove(FilledAtKey);

            if (!string.IsNullOrWhiteSpace(contents.Name))
                data[NameKey] = contents.Name;
            else
                data.Remove(NameKey);

            // Mirrors Read: without a name, the author is removed even when one is set.
            if (!string.IsNullOrWhiteSpace(contents.Name) && !string.IsNullOrWhiteSpace(contents.NameAuthor))
                data[NameAuthorKey] = contents.NameAuthor;
            else
                data.Remove(NameAuthorKey);
        }

        public static void Clear(IDictionary<string, string> data)
        {
            data.Remove(PrefabKey);
            data.Remove(LevelKey);
            data.Remove(HealthKey);
            data.Remove(MaxHealthKey);
            data.Remove(FilledAtKey);
            data.Remove(NameKey);
            data.Remove(NameAuthorKey);
        }

        /// <summary>
        /// NaN fails the &gt; 0 comparison, so it is rejected along with zero, negatives and
        /// positive infinity.
        /// </summary>
        private static bool IsPositiveFinite(float value)
        {
            return value > 0f && !float.IsInfinity(value);
        }
    }
}
