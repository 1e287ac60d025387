/*
 * Holds the player-facing text templates for two languages and fills them in. The caller picks a
 * table, English or Polish, and passes it with a key to Format. Format looks the key up and passes
 * the template to Insert, which replaces numbered placeholders with the caller's words by
 * position. Both tables are built once, when the type is first used, and are exposed only through
 * the read-only interface. Because placeholders are numbered rather than positional in the text, a
 * caller passes its words in the same order whichever table it uses, and each language puts them
 * where its own sentence needs them.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace CreaturesCatch.Text;

/// <summary>
/// Player messages in English and Polish, keyed by name. Custom keys are prefixed "cc_".
/// </summary>
public static class Strings
{
    /// <summary>An unknown key is shown wrapped in brackets, so it is visible in-game and testable.</summary>
    public static string Format(IReadOnlyDictionary<string, string> table, string key, params string[] words) =>
        table.TryGetValue(key, out string template) ? Insert(template, words) : $"[{key}]";

    /// <summary>
    /// Replaces $1..$n by position; a number with no matching word is left as written.
    /// </summary>
    public static string Insert(string template, params string[] words)
    {
        // The template length is only the builder's starting capacity. The result grows or shrinks
        // as placeholders are swapped for longer or shorter words.
        StringBuilder text = new StringBuilder(template.Length);
        // The template is walked one character at a time. When a placeholder matches, i jumps past
        // its digits, so those digits are not copied a second time.
        for (int i = 0; i < template.Length; i++)
        {
            // A '$' starts a placeholder only when a digit follows it directly. A '$' at the very
            // end, or one followed by a letter or space, falls through and is copied as text.
            if (template[i] == '$' && i + 1 < template.Length && char.IsDigit(template[i + 1]))
            {
                // The loop reads every digit that follows, so multi-digit placeholders such as $12
                // are taken whole. It stops at the first non-digit, so in "Health: $1%" it stops
                // at '%'. With the word "75", that template gives "Health: 75%".
                int end = i + 1;
                while (end < template.Length && char.IsDigit(template[end])) end++;
                // Placeholders count from 1 and the words array from 0, so one is subtracted. $1
                // becomes index 0, and $0 becomes -1, which the range check below rejects.
                int slot = int.Parse(template.Substring(i + 1, end - i - 1), CultureInfo.InvariantCulture) - 1;
                // A placeholder with no matching word falls through to the plain copy below, which
                // appends only the '$'. The digits are then copied one by one on the next passes.
                // For example, "$3" with two words comes out as "$3", so a missing argument is
                // visible rather than silently dropped.
                if (slot >= 0 && slot < words.Length)
                {
                    // The word is inserted as given and is not scanned again. Scanning continues
                    // in the template, not in the output, so a word that itself contains "$1" is
                    // never expanded.
                    text.Append(words[slot]);
                    // i is set to one before the end of the digits because the loop's increment
                    // then lands exactly on the first character after them. In "Caught $1 now",
                    // the '$' is at 7 and end is 9, so i becomes 8 and the next pass reads the
                    // space at 9.
                    i = end - 1;
                    continue;
                }
            }
            // Ordinary characters land here, and so does the '$' of any placeholder that was not
            // replaced.
            text.Append(template[i]);
        }
        // An empty template gives an empty string, and a template without any '$' comes back with
        // the same text.
        return text.ToString();
    }

    /// <summary>
    /// English templates. The Polish table below uses the same keys and the same placeholder
    /// numbers for each key. The only two-word templates are the named contents line, the
    /// too-healthy message and the refuses message, each taking $1 and $2. The journal pages and
    /// the workshop text take no words, so passing them through Format returns them unchanged. The
    /// "\n\n" in the workshop text puts a blank line before the closing note.
    /// </summary>
    public static IReadOnlyDictionary<string, string> English { get; } = new Dictionary<string, string>
    {
        // Items: display name and description.
        ["item_cc_captureball"] = "Capture Ball",
        ["item_cc_captureball_desc"] = "Throw at a creature to catch it. Throw a full ball to release it.",

        // Hover tooltip.
        ["cc_tooltip_contains"] = "Contains: $1",
        ["cc_tooltip_contains_named"] = "Contains: $1 ($2)",
        ["cc_tooltip_stars"] = "Stars: $1",
        ["cc_tooltip_health"] = "Health: $1%",
        ["cc_tooltip_ready"] = "Ready in: $1 min",

        ["cc_hover_resting"] = "Resting",
        ["cc_hover_needs_warmth"] = "Needs warmth and a roof",

        ["cc_msg_caught"] = "Caught $1",
        ["cc_msg_packed"] = "Packed $1",
        ["cc_msg_broke_free"] = "$1 broke free",
        ["cc_msg_broke_free_shattered"] = "$1 broke free and the ball shattered",
        ["cc_msg_too_healthy"] = "$1 is too strong to catch (weaken it below $2% health)",
        ["cc_msg_boss"] = "Bosses cannot be caught",
        ["cc_msg_player"] = "Players cannot be caught",
        ["cc_msg_summoned"] = "Summoned creatures cannot be caught",
        ["cc_msg_excluded"] = "$1 cannot be caught",
        ["cc_msg_gone"] = "Someone else got there first",
        ["cc_msg_refuses"] = "$1 refuses to leave the ball (ready in $2 min)",
        ["cc_msg_guardian_limit"] = "Too many guardians nearby (max $1)",

        // Journal fragments.
        ["item_cc_fragment1"] = "Sigrun's Journal, Fragment I",
        ["item_cc_fragment2"] = "Sigrun's Journal, Fragment II",
        ["item_cc_fragment3"] = "Sigrun's Journal, Fragment III",
        ["item_cc_fragment4"] = "Sigrun's Journal, Fragment IV",
        ["item_cc_fragment1_desc"] = "A scorched page of Sigrun's journal, covered in runes. Page 1 / 4; the entry breaks off mid-sentence. Use it to read.",
        ["item_cc_fragment2_desc"] = "A scorched page of Sigrun's journal, covered in runes. Page 2 / 4; the entry breaks off mid-sentence. Use it to read.",
        ["item_cc_fragment3_desc"] = "A scorched page of Sigrun's journal, covered in runes. Page 3 / 4; the entry breaks off mid-sentence. Use it to read.",
        ["item_cc_fragment4_desc"] = "A scorched page of Sigrun's journal, covered in runes. Page 4 / 4, the last. Use it to read.",

        ["cc_fragment1_text"] = "I write so I do not go mad. No one answers here, so I talk to this page. I was the Great Galdrmaster. I bound runes with song, and when I bound with them what must never be bound, the gods took my name and cast me down into the tenth world. I survived the first nights with a stick in my hand and my back to the fire. The beasts of the Forsaken came every dusk. When I had no strength left to fight, I sang the last binding rune I remembered and sealed in glass the thing that leapt at me. So the first orb was made. Every one since costs me a piece of my old power. I seal these pages with a rune of fire. No one should read them twice.",
        ["cc_fragment2_text"] = "The orbs are fickle. Today a draugr laughed in my face and the glass burst in my hand. A weak soul yields easily; a strong one shatters the glass from within. Yesterday I saw a wolf, barely alive, walk into an orb on its own, like into a den. I write it down so I do not forget: a beast in full strength cannot be caught. First it must be worn down and wounded, brought to the edge. Only when its strength fades does the binding rune have something to hold. How many orbs have I lost? More than I have fingers. And I have fewer fingers every day.",
        ["cc_fragment3_text"] = "I released Brunn, the troll I caught long ago among the pines. He stood where I freed him and did not give a single step, though the Fulings came in waves. Freed souls guard the place where they were released, but outside the orb they cannot heal. Brunn bled for three nights and not one wound closed. I took him back into the orb and laid it by the fire, under the roof of my hut. By morning he was whole. Warmth and a roof do for an orb what a mother does for a child. I will tell no one, for there is no one to tell. Only Brunn listens.",
        ["cc_fragment4_text"] = "I have met the Dvergr. They know more of runes than they will say, but for an orb with a wolf inside they showed me their black cores, heavy and warm as hearts. In a core the power of a rune does not escape; it circles like a held breath. At the Galdr table I joined a core, ooze and crystals, and an orb was born without a drop of my power. But a core without the binding rune is only a stone. Without the song from the first page, the patience from the second and the fire from the third, none of it would hold. I no longer have to pay with myself for every glass. And yet something is wrong. Every orb I have made whispers. Lately I hear my own name in them.",

        ["cc_fragment_burned"] = "The page flares up and burns your fingers",

        // Workshop stairway and the text on it.
        ["cc_stairs_name"] = "Sigrun's rune: the Great Galdrmaster's workshop",
        ["cc_workshop_topic"] = "Sigrun's workshop",
        ["cc_workshop_text"] = "Here the rock gave way. I did not dig: the power I bound in the orbs carved its own path down, level by level, like roots seeking water. The lower I go, the less this workshop resembles mine. The beasts come here on their own, drawn by what I left in the walls. At the very bottom I keep what I never dared to release.\n\n(carved into the rune by Sigrun's hand)",
        ["cc_stairs_down"] = "Way down to level $1",
        ["cc_stairs_up"] = "Way back to level $1",
        ["cc_stairs_use"] = "Go",
        ["cc_stairs_descending"] = "Descending to level $1…",
        ["cc_stairs_returning"] = "Returning to level $1…",
        ["cc_stairs_blocked"] = "The rune is silent.",

        // Hugin's notice about capture balls.
        ["cc_hugin_topic"] = "Capture balls",
        ["cc_hugin_label"] = "Sigrun's orbs",
        ["cc_hugin_text"] = "Do you feel it trembling? This is an orb of the Great Galdrmaster Sigrun. Before you came, he bound the beasts of the Forsaken in them. Look in chests for the pages of his journal; they will tell you the rest.",
    };

    /// <summary>
    /// Polish templates for the same keys. Sentence order differs from the English, for example the
    /// caught and broke-free messages lead with a noun and a colon and put $1 after it, while the
    /// refuses message keeps $1 first. The caller still passes the creature name as the first word
    /// in both languages. The ellipsis in the stairs messages is a single character, as in the
    /// English table, so both tables show the same punctuation.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Polish { get; } = new Dictionary<string, string>
    {
        // Items: display name and description.
        ["item_cc_captureball"] = "Kula do łapania",
        ["item_cc_captureball_desc"] = "Rzuć w stworzenie, aby je złapać. Rzuć pełną kulą, aby je wypuścić.",

        // Hover tooltip.
        ["cc_tooltip_contains"] = "Zawiera: $1",
        ["cc_tooltip_contains_named"] = "Zawiera: $1 ($2)",
        ["cc_tooltip_stars"] = "Gwiazdki: $1",
        ["cc_tooltip_health"] = "Zdrowie: $1%",
        ["cc_tooltip_ready"] = "Gotowa za: $1 min",

        ["cc_hover_resting"] = "Odpoczywa",
        ["cc_hover_needs_warmth"] = "Potrzebuje ciepła i dachu",

        ["cc_msg_caught"] = "Złapano: $1",
        ["cc_msg_packed"] = "Spakowano: $1",
        ["cc_msg_broke_free"] = "Ucieczka: $1",
        ["cc_msg_broke_free_shattered"] = "Ucieczka: $1, kula pękła",
        ["cc_msg_too_healthy"] = "Nie da się jeszcze złapać: $1 (osłab poniżej $2% zdrowia)",
        ["cc_msg_boss"] = "Bossów nie da się złapać",
        ["cc_msg_player"] = "Graczy nie da się złapać",
        ["cc_msg_summoned"] = "Przywołanych stworzeń nie da się złapać",
        ["cc_msg_excluded"] = "Nie da się złapać: $1",
        ["cc_msg_gone"] = "Ktoś był szybszy",
        ["cc_msg_refuses"] = "$1 nie chce opuścić kuli (gotowa za $2 min)",
        ["cc_msg_guardian_limit"] = "Za dużo strażników w pobliżu (maks. $1)",

        // Journal fragments.
        ["item_cc_fragment1"] = "Dziennik Sigruna, fragment I",
        ["item_cc_fragment2"] = "Dziennik Sigruna, fragment II",
        ["item_cc_fragment3"] = "Dziennik Sigruna, fragment III",
        ["item_cc_fragment4"] = "Dziennik Sigruna, fragment IV",
        ["item_cc_fragment1_desc"] = "Osmalona karta dziennika Sigruna pokryta runami. Strona 1 / 4; zapis urywa się w pół zdania. Użyj, aby przeczytać.",
        ["item_cc_fragment2_desc"] = "Osmalona karta dziennika Sigruna pokryta runami. Strona 2 / 4; zapis urywa się w pół zdania. Użyj, aby przeczytać.",
        ["item_cc_fragment3_desc"] = "Osmalona karta dziennika Sigruna pokryta runami. Strona 3 / 4; zapis urywa się w pół zdania. Użyj, aby przeczytać.",
        ["item_cc_fragment4_desc"] = "Osmalona karta dziennika Sigruna pokryta runami. Strona 4 / 4, ostatnia. Użyj, aby przeczytać.",

        ["cc_fragment1_text"] = "Piszę, żeby nie zwariować. Nikt tu nie odpowiada, więc mówię do tej karty. Byłem Wielkim Galdrmistrzem. Śpiewem wiązałem runy, a gdy związałem nimi to, czego wiązać nie wolno, bogowie odebrali mi imię i zrzucili mnie do dziesiątego świata. Pierwsze noce przetrwałem z kijem w ręku, plecami do ognia. Bestie Zapomnianych przychodziły co zmrok. Kiedy zabrakło mi sił do walki, zaśpiewałem ostatnią runę więzi, jaką pamiętałem, i zamknąłem w szkle to, co na mnie skoczyło. Tak powstała pierwsza kula. Każda następna kosztuje mnie kawałek dawnej mocy. Te karty pieczętuję runą ognia. Nikt nie powinien czytać ich dwa razy.",
        ["cc_fragment2_text"] = "Kule są kapryśne. Dziś draugr roześmiał mi się w twarz, a szkło pękło mi w dłoni. Słaba dusza poddaje się łatwo, silna rozsadza szkło od środka. Wczoraj widziałem wilka, ledwo żywego, który sam wszedł do kuli jak do nory. Zapisuję, żeby nie zapomnieć: bestii w pełni sił się nie łapie. Najpierw trzeba ją zmęczyć i zranić, sprowadzić na skraj. Dopiero gdy jej siła gaśnie, runa więzi ma się czego uchwycić. Ile kul już straciłem? Więcej, niż mam palców. A palców mam coraz mniej.",
        ["cc_fragment3_text"] = "Wypuściłem Brunna, trolla, którego złapałem dawno temu między sosnami. Stanął tam, gdzie go uwolniłem, i nie cofnął się ani o krok, choć fulingowie nadchodzili falami. Uwolnione dusze strzegą miejsca, w którym je wypuszczono, lecz poza kulą nie potrafią się leczyć. Brunn krwawił przez trzy noce i nie zagoiła się na nim ani jedna rana. Zabrałem go z powrotem do kuli i położyłem przy ogniu, pod dachem chaty. Rano był cały. Ciepło i dach robią z kulą to, co matka z dzieckiem. Nikomu o tym nie powiem, bo nie ma komu. Tylko Brunn słucha.",
        ["cc_fragment4_text"] = "Spotkałem Dvergrów. Wiedzą o runach więcej, niż chcą powiedzieć, ale za kulę z wilkiem pokazali mi swoje czarne rdzenie, ciężkie i ciepłe jak serca. W rdzeniu moc runy nie ucieka, tylko krąży jak zamknięty oddech. Przy stole Galdr połączyłem rdzeń, śluz i kryształy, i kula powstała bez kropli mojej mocy. Ale rdzeń bez runy więzi to tylko kamień. Bez pieśni z pierwszej karty, cierpliwości z drugiej i ognia z trzeciej nic by z tego nie było. Nie muszę już płacić sobą za każde szkło. A jednak coś jest nie tak. Każda kula, którą zrobiłem, szepcze. Ostatnio słyszę w nich własne imię.",

        ["cc_fragment_burned"] = "Karta buchnęła płomieniem i poparzyła ci palce",

        // Workshop stairway and the text on it.
        ["cc_stairs_name"] = "Runa Sigruna: pracownia Wielkiego Galdrmistrza",
        ["cc_workshop_topic"] = "Pracownia Sigruna",
        ["cc_workshop_text"] = "Tu skała ustąpiła. Nie kopałem: moc, którą wiązałem w kulach, sama wyżłobiła drogę w dół, poziom po poziomie, jak korzenie szukające wody. Im niżej schodzę, tym mniej ta pracownia przypomina moją. Bestie przychodzą tu same, zwabione tym, co zostawiłem w ścianach. Na samym dnie trzymam to, czego nie odważyłem się wypuścić.\n\n(wyryte na runie, ręką Sigruna)",
        ["cc_stairs_down"] = "Zejście na poziom $1",
        ["cc_stairs_up"] = "Powrót na poziom $1",
        ["cc_stairs_use"] = "Przejdź",
        ["cc_stairs_descending"] = "Schodzisz na poziom $1…",
        ["cc_stairs_returning"] = "Wracasz na poziom $1…",
        ["cc_stairs_blocked"] = "Runa milczy.",

        // Hugin's notice about capture balls.
        ["cc_hugin_topic"] = "Kule do łapania",
        ["cc_hugin_label"] = "Kule Sigruna",
        ["cc_hugin_text"] = "Czujesz to drżenie? To kula Wielkiego Galdrmistrza Sigruna. Zanim tu przybyłeś, więził w nich bestie Zapomnianych. Szukaj w skrzyniach stron jego dziennika, one opowiedzą ci resztę.",
    };
}
