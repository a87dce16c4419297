/*
 * Plays each job end to end through the Player harness, the way a player would. Every test starts
 * a fresh machine, walks into the lounge with typed commands, works one machine or screen, and
 * then checks gold, the printed log or live objects found by type name. Gold is always measured
 * from Start, in whole multiples of Minimum. Random outcomes such as the winning number, the
 * returned gold or the winning lane are read back from "look" text with regular expressions before
 * the wallet is checked against them.
 */
using System.Text.RegularExpressions;

namespace BazaarCasino.Tests;

/// <summary>Each job once, the way a player does it: through the plugin as the game starts it.</summary>
public class JobTests
{
    /// <summary>
    /// Walks to the entrance door, uses it, and waits one second so the trip into the lounge has
    /// finished before the next command runs.
    /// </summary>
    static readonly string[] IntoLounge = { "goto CasinoLoungeEntrance", "press E", "wait 1" };
    // The run's coefficient of 2 scales the case price 50 to 118, which is also the live minimum bet.
    const uint Start = 2000, Minimum = 118;

    /// <summary>
    /// The optional config text is written into the plugin's cfg file before the game starts, so
    /// settings such as Brightness or Language are in force from the first frame.
    /// </summary>
    static Player InLounge(string config = "")
    {
        var game = new Player(config);
        game.Do(IntoLounge);
        return game;
    }

    [Fact]
    public void StartBindsEverySettingAndLogsLoaded()
    {
        var game = new Player();
        Assert.Contains("Bazaar Casino loaded.", game.Log);
        // Player wrote this file before start, either empty or holding the test's config; after
        // loading, the plugin has written all of its settings back into it.
        var config = File.ReadAllText(Path.Combine(game.Folder, "BepInEx", "config", "local.norveren.bazaarcasino.cfg"));
        // Counts setting blocks of the form "## description", "# Default value", an optional "#
        // Acceptable" line, then "key = ". Adding or removing a setting changes the expected 32.
        Assert.Equal(32, Regex.Matches(config, @"^## .+\n# Default value: .*\n(# Acceptable.*\n)?\w+ = ", RegexOptions.Multiline).Count);
        Assert.Contains("\n[Network]\n", config);
    }

    [Fact]
    public void ExitToTheBazaarKeepsGoldAndOtherExitsConvertIt()
    {
        var game = new Player();
        game.Do("exit bazaar");
        Assert.Equal(Start, game.Gold);
        // Any exit other than the bazaar takes the wallet to zero.
        game.Do("exit golemplains");
        Assert.Equal(0u, game.Gold);
    }

    [Fact]
    public void TheBazaarGetsTheWholeLounge()
    {
        var game = new Player();
        // One second of frames lets the bazaar build the whole lounge, and every step of that
        // build is logged.
        game.Do("wait 1");
        foreach (var line in new[] { "Casino lounge created", "Shared Blackjack table placed", "Shared Roulette table placed", "Item broker spawned",
                     "shared artwork and UI ready", "tables, broker and first render ready", "Casino BGM preloaded" })
            Assert.Contains(line, game.Log);
        Assert.Equal(3, game.Find("BazaarCasino.WorldSlotMachine").Length);
        Assert.Single(game.Find("BazaarCasino.WorldCaseMachine"));
        Assert.Equal(4, game.Find("BazaarCasino.NativeHermitVisual").Length);
        // Two doors: the lounge entrance and the lounge exit.
        Assert.Equal(2, game.Find("BazaarCasino.CasinoLoungeDoor").Length);
    }

    [Fact]
    public void DoorsTakeThePlayerInAndBackOut()
    {
        var game = new Player();
        Assert.Contains("RETURN TO BAZAAR", game.Do(IntoLounge.Append("look").ToArray()));
        // The exit door leads back to the bazaar, where the entrance prompt is shown again.
        Assert.Contains("CASINO LOUNGE / E · Enter", game.Do("goto CasinoLoungeExit", "press E", "wait 1", "look"));
    }

    [Fact]
    public void BlackjackRefundsOnStandingUpThenDealsAndPays()
    {
        var game = InLounge();
        // "Add" stakes one minimum chip, so 118 leaves the wallet.
        game.Do("goto SharedCasinoBlackjack", "press E", "wait 1", "click Add", "wait 0.5");
        Assert.Equal(Start - Minimum, game.Gold);
        // Standing up before the deal returns the whole stake.
        game.Do("click Stand up", "wait 0.5");
        Assert.Equal(Start, game.Gold);
        // Sits down again, stakes one minimum chip with a click on the player's chip area, and
        // deals at once.
        game.Do("press E", "wait 1", "point PlayerChips", "mouse", "wait 0.5", "click Deal now", "wait 1");
        Assert.Contains("Local seat applied: Blackjack", game.Log);
        // A natural on either side settles on the deal; otherwise doubling settles the hand at once, well before the turn timer would stand it.
        uint staked = Minimum;
        // The Double button is shown only while the hand is still open. With no button the hand
        // settled on the deal and only 118 is staked.
        if (game.Do("look").Contains("  [Double"))
        {
            Assert.Equal(Start - Minimum, game.Gold);
            game.Do("click Double", "wait 1");
            staked *= 2;
        }
        var seen = game.Do("look");
        int returned = int.Parse(Regex.Match(seen, @"· Returned (\d+) ·").Groups[1].Value);
        // Example: a doubled hand that loses returns 0, so the wallet is 2000 − 236 = 1764.
        Assert.Equal(Start - staked + (uint)returned, game.Gold);
    }

    [Fact]
    public void RouletteTakesFeltChipsAndPaysTheNumber()
    {
        var game = InLounge();
        // The three left clicks and one right click on number 17 must leave exactly one minimum
        // chip, 118 gold, on the felt.
        var seen = game.Do("goto SharedCasinoRoulette", "press E", "wait 1", "point NumberSpot17", "mouse", "mouse", "mouse right", "wait 1", "look");
        Assert.Contains("On table: 118 gold", seen);
        game.Do("click Spin now", "wait 1");
        Assert.Equal(Start - Minimum, game.Gold);
        var result = Regex.Match(game.WaitFor("NUMBER "), @"NUMBER (\d+) · Returned (\d+) gold");
        // A straight bet returns 36 times its stake with the stake included, so 17 gives 4248 and
        // any other number gives 0.
        Assert.Equal(result.Groups[1].Value == "17" ? 36 * Minimum : 0, uint.Parse(result.Groups[2].Value));
        Assert.Equal(Start - Minimum + uint.Parse(result.Groups[2].Value), game.Gold);
    }

    [Fact]
    public void SlotLeverSpinsTheWagerAndPaysTheReels()
    {
        var game = InLounge();
        // Cabinet control 3 sets the wager to 236, twice the minimum.
        Assert.Contains("WAGER 236", game.Do("goto LoungeSlotMachine0", "press E", "wait 1", "point Cabinet control 3", "mouse", "look"));
        game.Do("point SlotLever", "mouse");
        Assert.Contains("SPINNING…", game.Do("look"));
        var seen = game.Do("wait 4", "look");
        // The result text has three forms: "NO MATCH" loses the 236 wager, "WAGER RETURNED" nets
        // 0, and "+N GOLD" is the net gain that is added to Start.
        int net = seen.Contains("NO MATCH") ? -236 : seen.Contains("WAGER RETURNED") ? 0 : int.Parse(Regex.Match(seen, @"\+(\d+) GOLD").Groups[1].Value);
        Assert.Equal((uint)(Start + net), game.Gold);
    }

    [Fact]
    public void LunarCacheChargesThenDropsItemsFromTheDropLists()
    {
        var game = InLounge();
        // Control 2 and then control 0 buy five cases at 118 each, which takes 590.
        game.Do("goto LunarCacheMachine", "press E", "wait 1", "point Cabinet control 2", "mouse", "point Cabinet control 0", "mouse", "wait 1");
        Assert.Equal(Start - 5 * Minimum, game.Gold);
        // The items drop only after the reveal. One second in, none exist; five seconds later
        // there are five.
        Assert.Empty(game.Find("RoR2.PickupDropletController"));
        game.Do("wait 5");
        var drops = game.Find("RoR2.PickupDropletController");
        Assert.Equal(5, drops.Length);
        // Only the drop lists' items that are shown, removable and not unique to the world.
        Assert.All(drops, drop => Assert.InRange((int)drop.pickup.pickupIndex.value, 0, 5));
    }

    [Fact]
    public void HermitDerbyRacesAndPaysTheWinningLaneFourTimes()
    {
        var game = InLounge();
        // Control 2 and then control 7 stake ten minimum bets, 1180 gold, on the lane the result
        // is checked against.
        game.Do("goto DerbyBettingDesk", "press E", "wait 1", "point Cabinet control 2", "mouse", "point Cabinet control 7", "mouse", "wait 0.5");
        uint stake = 10 * Minimum;
        Assert.Equal(Start - stake, game.Gold);
        var seen = game.WaitFor("WINNER · ", 60);
        // A win returns four times the stake, a net gain of three stakes: 2000 + 3540 = 5540. A
        // loss leaves 820.
        Assert.Equal(seen.Contains("WINNER · Digger") ? Start + 3 * stake : Start - stake, game.Gold);
    }

    [Fact]
    public void BrokerBuysPermanentSellableItems()
    {
        var game = InLounge();
        var seen = game.Do("goto CasinoLoungeItemBroker", "press E", "wait 1", "look");
        Assert.Contains("[+19 gold]", seen);
        // Only the text after "Screen:" is searched, so the hidden and bound items are shown to be
        // missing from the broker's list and not just from earlier output.
        Assert.DoesNotContain("Hidden Ghost", seen[seen.IndexOf("Screen:")..]);
        Assert.DoesNotContain("Bound Anchor", seen[seen.IndexOf("Screen:")..]);
        // Selling one Lucky Coin pays its 19 gold and leaves two in the inventory.
        seen = game.Do("click Lucky Coin", "click Sell 1", "wait 0.5", "look");
        Assert.Equal(Start + 19, game.Gold);
        Assert.Contains("Lucky Coin ×2", seen);
    }

    [Fact]
    public void F6ClosesTheScreenAndEscapeOneLayer()
    {
        var game = InLounge();
        // F6 closes the whole broker screen at once.
        game.Do("goto CasinoLoungeItemBroker", "press E", "wait 1", "press F6", "wait 0.5");
        Assert.DoesNotContain("Screen:", game.Do("look"));
        // Escape inside the Custom panel closes only that panel. The table screen stays open, and
        // its Apply control is gone.
        game.Do("goto SharedCasinoBlackjack", "press E", "wait 1", "click Custom", "wait 0.2", "press Escape", "wait 0.2");
        var seen = game.Do("look");
        Assert.Contains("[Stand up / Exit]", seen);
        Assert.DoesNotContain("Apply", seen);
        // A second Escape closes the table screen.
        game.Do("press Escape", "wait 0.5");
        Assert.DoesNotContain("Screen:", game.Do("look"));
    }

    [Fact]
    public void ChosenLanguageTranslatesExactAndPatternLabels()
    {
        // The language file has to exist in the test output's language folder before the game
        // starts, because the language is chosen from config.
        var folder = Path.Combine(AppContext.BaseDirectory, "language");
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "tt.json"),
            "{\"entries\":[{\"key\":\"LUNAR BROKER\",\"text\":\"CORREDOR LUNAR\"},{\"key\":\"Gold: {0}\",\"text\":\"Oro: {0}\"}]}");
        var game = InLounge("[Localization]\nLanguage = tt\n");
        var seen = game.Do("goto CasinoLoungeItemBroker", "press E", "wait 1", "look");
        Assert.Contains("CORREDOR LUNAR", seen);
        Assert.Contains("Oro: 2,000", seen);
    }

    [Fact]
    public void SoundtrackPlaysInsideAndSilencesTheGameTrack()
    {
        var game = InLounge();
        game.Do("wait 3");
        // Exactly one audio source has a clip loaded, and it is the lounge soundtrack.
        var source = game.Find("UnityEngine.AudioSource").Single(s => s.clip != null);
        var music = game.Find("RoR2.MusicController").Single();
        Assert.True(source.isPlaying);
        // The playing volume is the product 0.4 × 0.8 = 0.32, compared to three decimals.
        Assert.Equal(.4f * .8f, (float)source.volume, 3);
        // While the soundtrack plays, the game's own music has no current track. Leaving the
        // lounge reverses both.
        Assert.Null(music.currentTrack);
        game.Do("goto CasinoLoungeExit", "press E", "wait 3");
        Assert.False(source.isPlaying);
        Assert.NotNull(music.currentTrack);
    }

    [Fact]
    public void LoungeRendersAreLitByTheBrightnessAndTheAmbientRestored()
    {
        var game = InLounge("[Lighting]\nBrightness = 2\n");
        var key = game.Find("UnityEngine.Light").Single(l => l.name == "Casino warm fill");
        // With Brightness = 2, the warm fill light is set to 2.5, yet it is disabled outside the
        // lounge's render.
        Assert.Equal(2.5f, (float)key.intensity, 3);
        Assert.False(key.enabled);
        // RenderSettings lives in the Stubs assembly, so ambientMode is read by reflection. It
        // must be back at Skybox after the lounge has rendered.
        var settings = game.Machine.Assemblies.Single(a => a.GetName().Name == "Stubs").GetType("UnityEngine.RenderSettings")!;
        Assert.Equal("Skybox", settings.GetProperty("ambientMode")!.GetValue(null)!.ToString());
    }

    [Fact]
    public void GuestBuildsTheLoungeFromSnapshotsAndTravelsOnTheHostsReply()
    {
        var host = new Player();
        // The guest joins the host's world as id 102, and both step through the host's linked
        // frame.
        var guest = new Player(id: 102, host: host);
        guest.Do("wait 1");
        Assert.Contains("RETURN TO BAZAAR", guest.Do(IntoLounge.Append("look").ToArray()));
        Assert.Contains("Authorized lounge entry for Guest", host.Log);
        Assert.Contains("Lounge travel acknowledged", guest.Log);
        // A request the host never answers is reported after 6 s.
        guest.Machine.World.ToPeer = (Action<byte[]>)(bytes => { });
        // The timeout is reported between 5.5 and 6.5 seconds after the request, which pins it at
        // 6 s.
        Assert.DoesNotContain("Host did not confirm", guest.Do("goto CasinoLoungeExit", "press E", "wait 5.5"));
        Assert.Contains("Host did not confirm lounge travel", guest.Do("wait 1"));
    }

    [Fact]
    public void LeavingTheBazaarRefundsPendingCasesAndOpenStakes()
    {
        var game = InLounge();
        // Buys one case and leaves before it has dropped anything.
        game.Do("goto LunarCacheMachine", "press E", "wait 1", "point Cabinet control 0", "mouse", "wait 0.5");
        Assert.Equal(Start - Minimum, game.Gold);
        // Leaving the bazaar refunds the pending case, and no item drops afterwards.
        game.Do("exit bazaar");
        Assert.Equal(Start, game.Gold);
        Assert.Empty(game.Find("RoR2.PickupDropletController"));
        game.Do(IntoLounge);
        game.Do("goto SharedCasinoBlackjack", "press E", "wait 1", "click Add", "wait 0.5");
        Assert.Equal(Start - Minimum, game.Gold);
        // An open blackjack stake is refunded the same way when leaving the bazaar.
        game.Do("exit bazaar");
        Assert.Equal(Start, game.Gold);
    }
}
