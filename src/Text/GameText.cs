namespace CreaturesCatch.Text;

/// <summary>Looks a text up by key and fills its $1..$n slots with the words.</summary>
public delegate string Localizer(string key, params string[] words);

internal static class GameText
{
    /// <summary>
    /// Without a localization instance, this falls back to the built-in English table.
    /// </summary>
    public static string Localize(string key, params string[] words) => Localization.instance == null ? Strings.Format(Strings.English, key, words) : Strings.Insert(Localization.instance.Localize("$" + key), words);

    public static string Name(string name) => Localization.instance == null ? name : Localization.instance.Localize(name);
}
