/*
 * Tests Strings.Insert, which replaces each $n slot with the n-th argument, and Strings.Format,
 * which looks a key up in a language table. InCulture runs a test under another current culture
 * and restores the old one in finally; other test classes reuse it.
 */
using System;
using System.Globalization;
using System.Linq;
using CreaturesCatch.Text;
using Xunit;

namespace CreaturesCatch.Tests;

public sealed class TextRuleTests
{
    [Theory]
    [InlineData("$1 is too strong ($2%)", "Troll is too strong (25%)")]
    // Ten, zero and three have no word; "$10" must not be read as "$1" then "0".
    [InlineData("$10 $0 $3", "$10 $0 $3")]
    [InlineData("$ 1, $$1, end$", "$ 1, $Troll, end$")]
    public void InsertFillsSlotsByPosition(string template, string expected)
    {
        // Arguments fill $1 and $2, and a slot number reads all of its digits. Slots with no
        // argument, $0, or a non-digit after $ stay as written, while $$1 keeps its first $ as a
        // plain character.
        Assert.Equal(expected, Strings.Insert(template, "Troll", "25"));
    }

    [Fact]
    public void InsertEdgeCases()
    {
        // With ten arguments, $10 takes the tenth, and the dot after it stays.
        Assert.Equal("w10.", Strings.Insert("$10.", Enumerable.Range(1, 10).Select(n => "w" + n).ToArray()));
        // Inserted text is not scanned again, so the $2 placed into slot $1 survives.
        Assert.Equal("$2 x", Strings.Insert("$1 $2", "$2", "x"));
        // A slot number beyond the int range throws.
        Assert.Throws<OverflowException>(() => Strings.Insert("$99999999999", "a"));
    }

    [Fact]
    public void FormatBracketsUnknownKey()
    {
        Assert.Equal("Złapano: Boar", Strings.Format(Strings.Polish, "cc_msg_caught", "Boar"));
        // A key missing from the table comes back in brackets.
        Assert.Equal("[cc_nope]", Strings.Format(Strings.English, "cc_nope", "Boar"));
    }

    internal static void InCulture(string name, Action test)
    {
        var before = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo(name);
        try
        {
            test();
        }
        finally
        {
            CultureInfo.CurrentCulture = before;
        }
    }
}
