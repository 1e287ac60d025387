/*
 * Tests the pure ball rules without a scene. They cover the following: ball data written to and
 * read from an item's custom data; which fields make a read fail and which are dropped alone;
 * healing per in-game hour; the rest clock; the glow pulse; and the tooltip and reply message
 * text, rendered through the English string table.
 */
using System.Collections.Generic;
using CreaturesCatch.Ball;
using CreaturesCatch.Catching;
using CreaturesCatch.Text;
using Xunit;
using static CreaturesCatch.Ball.BallGlowRules;
using static CreaturesCatch.Ball.RestHealing;
using static CreaturesCatch.Catching.CatchOutcome;
using static CreaturesCatch.Catching.CatchRefusal;

namespace CreaturesCatch.Tests;

public sealed class BallRuleTests
{
    /// <summary>
    /// Level 3, health 12.5 of 40.25, a fill time with many decimals, and a name with its author:
    /// every field is set, so a round trip checks them all.
    /// </summary>
    static readonly BallContents Full = new("Boar", 3, 12.5f, 40.25f, 1234.567890123, "Rex", "Ann");
    static readonly Localizer English = (key, words) => Strings.Format(Strings.English, key, words);

    static Dictionary<string, string> Written(BallContents contents)
    {
        var data = new Dictionary<string, string>();
        BallData.Write(data, contents);
        return data;
    }

    [Fact]
    public void BallDataRoundTripsInAnyCulture()
    {
        // Polish culture writes decimals with a comma, so the round trip shows the numbers are
        // written culture-free.
        TextRuleTests.InCulture("pl-PL", () => Assert.Equal(Full, BallData.Read(Written(Full))));

        var data = Written(Full);
        data["other.mod"] = "kept";
        BallData.Write(data, new BallContents("Wolf", 1, 5f, NameAuthor: "Ann"));
        Assert.Equal(new BallContents("Wolf", 1, 5f), BallData.Read(data));
        // Only the foreign key and the three required keys remain: writing removes the earlier
        // optional keys, and an author without a name is not read back.
        Assert.Equal(4, data.Count);

        BallData.Clear(data);
        Assert.Equal(new[] { "other.mod" }, data.Keys);
        // A null dictionary reads as no contents rather than throwing.
        Assert.Null(BallData.Read(null));
    }

    [Theory]
    [InlineData("prefab", " ")]
    [InlineData("level", "1.5")]
    [InlineData("level", "0")]
    [InlineData("health", "0")]
    [InlineData("health", "Infinity")]
    public void BadRequiredFieldReadsEmpty(string key, string value)
    {
        // Any one bad required field (blank prefab, level not a positive whole number, health zero
        // or infinite) makes the whole read fail.
        var data = Written(Full);
        data["creaturescatch." + key] = value;
        Assert.Null(BallData.Read(data));
    }

    [Fact]
    public void BadOptionalFieldsAreDroppedAlone()
    {
        var data = Written(Full);
        data["creaturescatch.maxhealth"] = "-3";
        data["creaturescatch.filledat"] = "Infinity";
        // A negative or infinite optional value drops only that field.
        Assert.Equal(Full with { MaxHealth = null, FilledAt = null }, BallData.Read(data));

        data["creaturescatch.maxhealth"] = "NaN";
        data["creaturescatch.filledat"] = "NaN";
        data["creaturescatch.name"] = " ";
        // A blank name drops the author with it.
        Assert.Equal(Full with { MaxHealth = null, FilledAt = null, Name = null, NameAuthor = null }, BallData.Read(data));
    }

    [Fact]
    public void RestingHealsPerInGameHour()
    {
        var hurt = new BallContents("Boar", 1, 10f, 200f);
        // A 1800 s day has 75 s hours: 150 s at 60 per hour is 120.
        Assert.Equal(130f, Heal(hurt, 150, 60f, 1800f).Health);
        // 90 plus 120 is capped at the maximum of 100.
        Assert.Equal(100f, Heal(hurt with { Health = 90f, MaxHealth = 100f }, 150, 60f, 1800f).Health);

        // Zero elapsed time, zero rate or zero day length returns the same instance unchanged. So
        // does a ball with no maximum or one already at it.
        Assert.Same(hurt, Heal(hurt, 0, 60f, 1800f));
        Assert.Same(hurt, Heal(hurt, 150, 0f, 1800f));
        Assert.Same(hurt, Heal(hurt, 150, 60f, 0f));
        foreach (var same in new[] { hurt with { MaxHealth = null }, hurt with { Health = 200f } })
        {
            Assert.Same(same, Heal(same, 150, 60f, 1800f));
        }
    }

    [Theory]
    [InlineData(100d, true, true, true, 60)]
    [InlineData(null, true, true, true, 0)]
    [InlineData(200d, true, true, true, 0)]
    [InlineData(100d, false, true, true, 0)]
    [InlineData(100d, true, false, true, 0)]
    [InlineData(100d, true, true, false, 0)]
    public void RestClockBanksOnlyOwnedRestingTime(double? last, bool owner, bool full,
        bool resting, double elapsed)
    {
        // The new last time is always 160. 60 s are banked only with a previous time, ownership, a
        // full ball and rest; a previous time of 200, after now, banks nothing.
        Assert.Equal(new RestClock.Tick(160, elapsed), RestClock.Advance(last, 160, owner, full, resting));
    }

    [Fact]
    public void GlowIsSteadyWhenEmptyAndBeatsWhenFull()
    {
        // An empty ball stays steady even at the lub moment while resting.
        Assert.Equal(EmptyIntensity, Intensity(0.112f, false, true));
        // Lub at 0.08 of a beat, dub (0.6 as strong) at 0.3; 1.4 s full, 0.9 s resting.
        Assert.Equal(1.7f, Intensity(0.08f * 1.4f, true, false), 3);
        Assert.Equal(1.34f, Intensity(0.3f * 1.4f, true, false), 3);
        // 9 s is ten 0.9 s beats, so the resting lub repeats there at its stronger peak.
        Assert.Equal(2.4f, Intensity(0.08f * 0.9f + 9f, true, true), 3);
        // A time one beat before zero gives the same lub, so negative times wrap into the beat.
        Assert.Equal(1.7f, Intensity(0.08f * 1.4f - 1.4f, true, false), 3);
    }

    [Fact]
    public void Tooltip()
    {
        // Level 0 shows 0 stars, and with no maximum health and no time left, the health and ready
        // lines are left out.
        Assert.Equal("Contains: Boar\nStars: 0", BallTooltipText.Describe(new("Boar", 0, 5f), "Boar", 0, English));
        // 1 of 8 is 12.5%, shown as 13; 61 s is 2 min.
        Assert.Equal("Contains: Rex (Boar)\nStars: 2\nHealth: 13%\nReady in: 2 min",
            BallTooltipText.Describe(Full with { Health = 1f, MaxHealth = 8f }, "Boar", 61, English));
    }

    [Fact]
    public void ReplyMessage()
    {
        // Builds a reply for the Boar using the default settings, with names shown through a
        // function that prefixes "the".
        static string M(CatchOutcome o, CatchRefusal r = None, bool broke = false, bool repacked = false) =>
            BallMessageText.ForReply(new CatchReply("r1", o, r, broke, "Boar", null, repacked),
                CatchSettings.Default, English, name => "the " + name);

        Assert.Equal("Caught the Boar", M(Caught));
        Assert.Equal("Packed the Boar", M(Caught, repacked: true));
        Assert.Equal("the Boar broke free", M(Failed));
        Assert.Equal("the Boar broke free and the ball shattered", M(Failed, broke: true));
        // The 15% comes from CatchSettings.Default.
        Assert.Equal("the Boar is too strong to catch (weaken it below 15% health)", M(Refused, TooHealthy));
        Assert.Equal("Bosses cannot be caught", M(Refused, Boss));
        Assert.Equal("Players cannot be caught", M(Refused, CatchRefusal.Player));
        Assert.Equal("Summoned creatures cannot be caught", M(Refused, Summoned));
        Assert.Equal("the Boar cannot be caught", M(Refused, Excluded));
        Assert.Equal("Someone else got there first", M(Refused, Gone));
        // A dead target produces no message at all.
        Assert.Null(M(Refused, Dead));
    }
}
