using System.Collections.Generic;
using System.IO;
using System.Linq;
using DiskCardGame;
using HarmonyLib;
using VAP;
using Xunit;
using static VAP.Plugin.CombatManagerAccess;

public class PluginTests : GameTest
{
	private static readonly string[] natureCards = { "Wolf", "Elk", "Sparrow" };

	[Fact]
	public void LoadingAppliesThePatchesAndReadsTheSettingsFile()
	{
		// 27 is the count of methods Harmony reports as patched after loading, so adding or
		// removing any patch changes it.
		Assert.Equal(27, Harmony.GetAllPatchedMethods().Count());
		Assert.Equal(1, Plugin.configEnemySniper.Value);
		// The written file has no key for this setting, so Bind returns its default, which this
		// assertion pins as false.
		Assert.False(Plugin.configEnemyQueue.Value);
		// The setting is split at its commas and trimmed, and an entry such as Stalker-x stays as
		// written.
		Assert.Equal(new[] { "Hunter-3", "Stalker-4", "Stalker-x" }, Plugin.configSniperList);
		Assert.True(Plugin.configBrittleSentry.Value);
		// Bind writes back every bound entry, so a key missing from the file appears with its
		// default, and a bool is written through Convert.ToString as False.
		Assert.Contains("Bifurcated Sentry = False", File.ReadAllText(Path.Combine("BepInEx", "config", "valrorel.inscryption.vap.cfg")));
	}

	[Fact]
	public void OpponentCardsHideCorpseEaterAndOnDeathAbilities()
	{
		Ability[] hidden = { Ability.CorpseEater, Ability.RandomCardOnDeath, Ability.DrawCopyOnDeath };
		PlayableCard opponent = Card("Ghoul", 1, 1, true, hidden);
		PlayableCard player = Card("Ghoul", 1, 1, false, hidden);
		// The cards are never played. Only the opponent's copy hides these abilities, and the
		// player's copy still reports all three.
		Assert.All(hidden, ability => Assert.False(opponent.HasAbility(ability)));
		Assert.All(hidden, ability => Assert.True(player.HasAbility(ability)));
	}

	[Fact]
	public void OpponentSniperAimsByStyleInsteadOfStraightAhead()
	{
		// Lane 0 hits hardest, lane 1 has the most health, lane 2 the least and lane 3 is empty; the
		// sniper stands across from lane 2. Hunter and Stalker take their styles from the list.
		foreach((string sniper, int style, int lane) in new[] { ("Sniper", 1, 0), ("Sniper", 2, 2), ("Sniper", 3, 1), ("Sniper", 4, 3), ("Hunter", 1, 1), ("Stalker", 1, 3) })
		{
			// Style 1 hits the highest attack (Brute, lane 0) and style 2 the lowest health (Runt,
			// lane 2). Style 3 hits the most health (Wall, lane 1) and style 4 an empty slot (lane
			// 3). Hunter-3 and Stalker-4 give lanes 1 and 3 whatever the global style.
			NewBattle();
			Set(Plugin.configEnemySniper, style);
			PlayableCard[] cards = { Play(Card("Brute", 3, 3, false), 0), Play(Card("Wall", 1, 5, false), 1), Play(Card("Runt", 2, 2, false), 2) };
			// The game may ask more than once whether the card is a sniper; it still fires once.
			Play(Card(sniper, 1, 3, true, Ability.Sniper), 2).HasAbility(Ability.Sniper);
			Run(Turns.DoCombatPhase(false));
			// Only the chosen lane loses the sniper's 1 attack. For lane 3 no card is there, so
			// the point becomes direct damage instead.
			Assert.Equal(new[] { 3, 5, 2 }.Select((health, i) => i == lane ? health - 1 : health), cards.Select(card => card.Health));
			Assert.Equal(lane == 3 ? 1 : 0, CombatPhaseManager.Instance.DirectDamage);
		}
	}

	[Fact]
	public void SplitAndTriStrikeSnipersHitOnEachPassButSpendNoneOnADoomedCard()
	{
		Set(Plugin.configEnemySniper, 2);
		PlayableCard runt = Play(Card("Runt", 0, 1, false), 0);
		PlayableCard wall = Play(Card("Wall", 0, 5, false), 1);
		// Style 2 with Runt at 1 health and Wall at 5: of the three passes of 2 attack, one kills
		// Runt and dmgMap records 2 for its lane. Wall and direct damage take nothing from the
		// others.
		Play(Card("Sniper", 2, 3, true, Ability.Sniper, Ability.TriStrike), 3);
		Run(Turns.DoCombatPhase(false));
		Assert.True(runt.Dead);
		Assert.Equal(5, wall.Health);
		Assert.Equal(0, CombatPhaseManager.Instance.DirectDamage);
		Assert.Equal(2, Plugin.dmgMap[Board.PlayerSlotsCopy[0]]);

		NewBattle();
		// NewBattle leaves settings alone, so style 2 still holds. With Giant the only card, both
		// split passes land on it: 5 - 1 - 1 = 3.
		PlayableCard giant = Play(Card("Giant", 0, 5, false), 1);
		Play(Card("Sniper", 1, 3, true, Ability.Sniper, Ability.SplitStrike), 0);
		Run(Turns.DoCombatPhase(false));
		Assert.Equal(3, giant.Health);
	}

	[Fact]
	public void SniperFallsBackToAnotherStyleUnlessTheSettingIsOff()
	{
		// No card under 20 health for the lowest-health style: the sniper aims for an empty slot.
		Set(Plugin.configEnemySniper, 2);
		PlayableCard giant = Play(Card("Giant", 0, 25, false), 0);
		Play(Card("Sniper", 1, 3, true, Ability.Sniper), 0);
		Run(Turns.DoCombatPhase(false));
		Assert.Equal(25, giant.Health);
		Assert.Equal(1, CombatPhaseManager.Instance.DirectDamage);

		// No empty slot for Stalker's style 4: the global style (highest attack) takes over, and
		// with the setting off the sniper attacks straight ahead.
		foreach(bool persistent in new[] { true, false })
		{
			NewBattle();
			Set(Plugin.configEnemySniperPersistent, persistent);
			Set(Plugin.configEnemySniper, 1);
			PlayableCard[] cards = Enumerable.Range(0, 4).Select(lane => Play(Card("Wall", lane == 2 ? 3 : 1, 5, false), lane)).ToArray();
			Play(Card("Stalker", 1, 3, true, Ability.Sniper), 0);
			Run(Turns.DoCombatPhase(false));
			// When persistent, the global style 1 hits the 3-attack Wall in lane 2. When off, the
			// Stalker in opponent lane 0 hits player lane 0 across from it.
			Assert.Equal(4, cards[persistent ? 2 : 0].Health);
		}
	}

	[Fact]
	public void HittingOpponentOnHitCardsGivesTheOpponentTheCard()
	{
		PlayableCard hive = Play(Card("Hive", 0, 5, true, Ability.BeesOnHit), 0);
		Play(Card("Urn", 0, 5, true, Ability.DrawVesselOnHit), 1);
		PlayableCard wolf = Play(Card("Wolf", 1, 2, false), 0);
		Play(Card("Wolf", 1, 2, false), 1);
		Run(Turns.DoCombatPhase(true));
		// The wolves hit the Hive in lane 0 and then the Urn in lane 1, so the waiting list
		// follows lane order.
		Assert.Equal(new[] { "Bee", "Squirrel" }, Waiting);
		Assert.Empty(Hand);

		Set(Plugin.configEnemyOnHit, false);
		Run(hive.TakeDamage(1, wolf));
		// With the setting off, the opponent's hive gives nothing to either side: the waiting list
		// stays at two and the hand stays empty.
		Assert.Equal(2, Waiting.Count);
		Assert.Empty(Hand);

		Run(Play(Card("Hive", 0, 5, false, Ability.BeesOnHit), 2).TakeDamage(1, hive));
		// A player's card with BeesOnHit still draws into the hand, even though the hit comes from
		// an opponent card.
		Assert.Equal(new[] { "Bee" }, Hand);
	}

	[Fact]
	public void OpponentOnPlayCardsDrawForTheOpponent()
	{
		Play(Card("Nest", 0, 1, true, Ability.DrawAnt), 0);
		Play(Card("Warren", 0, 1, true, Ability.DrawRabbits), 1);
		Assert.Equal(new[] { "Ant", "Rabbit" }, Waiting);
		Assert.Empty(Hand);

		// Draws are sent by the owner of the card that resolves. Switching the turn here is only
		// so that the player's Nest is played on the player's turn.
		PlayerTurn(true);
		Play(Card("Nest", 0, 1, false, Ability.DrawAnt), 0);
		Assert.Equal(new[] { "Ant" }, Hand);
	}

	[Fact]
	public void OpponentFecundityCopiesThePlayedCardWithItsMods()
	{
		PlayableCard fecund = Card("Fecund", 1, 2, true, Ability.DrawCopy);
		fecund.Info.Mods.Add(new CardModificationInfo { attackAdjustment = 2 });
		Play(fecund, 0);
		CardInfo copy = Assert.Single(Plugin.cardQueue);
		Assert.Equal("Fecund", copy.name);
		Assert.Equal(2, copy.Mods.Single().attackAdjustment);
		Assert.Empty(Hand);
	}

	[Fact]
	public void UndyingCopyGoesToTheDyingCardsOwner()
	{
		PlayableCard undying = Card("Undying", 1, 1, true, Ability.DrawCopyOnDeath);
		undying.Info.Mods.Add(new CardModificationInfo { healthAdjustment = 1 });
		Play(undying, 0);
		// The Undying has 1 + 1 = 2 health, so the Wolf's 2 attack kills it in one hit.
		Play(Card("Wolf", 2, 2, false), 0);
		Run(Turns.DoCombatPhase(true));
		CardInfo copy = Assert.Single(Plugin.cardQueue);
		Assert.Equal("Undying", copy.name);
		Assert.Equal(1, copy.Mods.Single().healthAdjustment);
		Assert.Empty(Hand);

		// The turn flags still say it is the opponent's turn, yet the player's Undying copy goes
		// to the hand. The dying card's owner decides, not the turn.
		Run(Play(Card("Undying", 1, 1, false, Ability.DrawCopyOnDeath), 1).Die(false, null, true));
		Assert.Equal(new[] { "Undying" }, Hand);
	}

	[Fact]
	public void OpponentRandomCardOnDeathDrawsANatureCardForTheOpponent()
	{
		Run(Play(Card("Omen", 0, 1, true, Ability.RandomCardOnDeath), 0).Die(false, null, true));
		Play(Card("Pylon", 0, 1, true, Ability.ConduitNull), 0);
		Play(Card("Pylon", 0, 1, true, Ability.ConduitNull), 2);
		// Die clears Omen's slot, so a Pylon can take lane 0. The Cell in lane 1 sits between the
		// Pylons in lanes 0 and 2 and draws. The Cell in lane 3 has no conduit to its right and
		// draws nothing, which gives two waiting cards in all.
		Run(Play(Card("Cell", 0, 1, true, Ability.CellDrawRandomCardOnDeath), 1).Die(false, null, true));
		Run(Play(Card("Cell", 0, 1, true, Ability.CellDrawRandomCardOnDeath), 3).Die(false, null, true));
		Assert.Equal(2, Waiting.Count);
		Assert.All(Waiting, name => Assert.Contains(name, natureCards));
		Assert.Empty(Hand);
	}

	[Fact]
	public void OpponentNewHandIsFourRandomCardsForTheOpponent()
	{
		Play(Card("Shaman", 0, 1, true, Ability.DrawNewHand), 0);
		// The four cards can be split between the opponent's queue and the waiting list, so the
		// test counts both.
		Assert.Equal(4, Queued.Count + Waiting.Count);
		Assert.All(Queued.Concat(Waiting), name => Assert.Contains(name, natureCards));
		Assert.Empty(Hand);
	}

	[Fact]
	public void BoneDiggerAndGemsDrawGiveNothingOnTheOpponentsTurn()
	{
		Play(Card("Digger", 0, 1, true, Ability.BoneDigger), 0);
		Play(Card("Gem", 0, 1, true, Ability.GemsDraw), 1);
		Play(Card("Wolf", 1, 1, true), 2);
		Run(Turns.DoCombatPhase(false));
		// The Wolf played after the Gem would trigger GemsDraw, and the opponent's BoneDigger
		// fires at the end of its combat. Neither gives the player anything.
		Assert.Equal(0, Player.Bones);
		Assert.Empty(Hand);

		PlayerTurn(true);
		Play(Card("Digger", 0, 1, false, Ability.BoneDigger), 0);
		Run(Turns.DoCombatPhase(true));
		Assert.Equal(1, Player.Bones);
	}

	[Fact]
	public void CorpseStatCountsQueuedLanesOnTheOpponentsTurn()
	{
		PlayableCard ghoul = Play(Card("Ghoul", 0, 2, true), 0);
		ghoul.Info.SpecialStatIcon = SpecialStatIcon.Corpse;
		Run(Turns.Opponent.QueueCard(CardLoader.GetCardByName("Bee"), Board.OpponentSlotsCopy[1]));
		Run(Turns.Opponent.QueueCard(CardLoader.GetCardByName("Bee"), Board.OpponentSlotsCopy[2]));
		Assert.Equal(2, ghoul.Attack);
		PlayerTurn(true);
		Assert.Equal(0, ghoul.Attack);
	}

	[Fact]
	public void QuadrupleBonesPaysForOpponentKillsAndSacrificesOnly()
	{
		PlayableCard opponentWolf = Play(Card("Wolf", 2, 2, true), 0);
		Run(Play(Card("Ox", 0, 1, false, Ability.QuadrupleBones), 1).Die(false, opponentWolf, true));
		Assert.Equal(4, Player.Bones);

		PlayerTurn(true);
		PlayableCard playerWolf = Play(Card("Wolf", 2, 2, false), 0);
		Run(Play(Card("Ox", 0, 1, false, Ability.QuadrupleBones), 2).Die(true, null, true));
		Assert.Equal(8, Player.Bones);
		Run(Play(Card("Ox", 0, 1, true, Ability.QuadrupleBones), 3).Die(false, playerWolf, true));
		Assert.Equal(8, Player.Bones);
	}

	[Fact]
	public void BifurcatedSentryFiresWhereItsStrikeCovers()
	{
		Set(Plugin.configEnemySentry, true);
		foreach((Ability strike, int[] lanes) in new[] { (Ability.SplitStrike, new[] { 0, 2 }), (Ability.TriStrike, new[] { 0, 1, 2 }), (Ability.AllStrike, new[] { 0, 1, 2, 3 }) })
		{
			NewBattle();
			Play(Card("Sentry", 0, 9, false, Ability.Sentry, strike), 1);
			PlayableCard[] movers = Enumerable.Range(0, 4).Select(lane => Play(Card("Mover", 0, 2, true), lane)).ToArray();
			// The sentry stands in player lane 1. Split strike skips the lane straight across,
			// while tri strike and all strike add it.
			Assert.Equal(lanes, Enumerable.Range(0, 4).Where(lane => movers[lane].Health == 1));
		}

		NewBattle();
		PlayableCard brittle = Play(Card("Brittle", 2, 2, false, Ability.Sentry, Ability.Brittle), 0);
		PlayableCard mover = Play(Card("Mover", 0, 3, true), 0);
		// With Brittle Sentry on from the settings file, the mover ends at 1 of its 3 health and
		// the sentry dies.
		Assert.True(brittle.Dead);
		Assert.Equal(1, mover.Health);

		// On its own side's turn a sentry finds no owner across the board and holds fire.
		NewBattle();
		Play(Card("Sentry", 0, 9, true, Ability.Sentry), 0);
		Assert.Equal(2, Play(Card("Mover", 0, 2, true), 1).Health);
	}

	[Fact]
	public void BifurcatedSentryHoldsFireWhileACardIsPlayedHookedOrStruckToGold()
	{
		Set(Plugin.configEnemySentry, true);
		PlayerTurn(true);
		PlayableCard hooked = Play(Card("Elk", 0, 4, true), 2);
		Play(Card("Sentry", 0, 9, true, Ability.Sentry, Ability.AllStrike), 0);
		Assert.Equal(1, Play(Card("Wolf", 0, 2, false), 1).Health);

		PlayableCard played = Card("Wolf", 0, 2, false);
		// OnPlayed sets the plugin's activatingCard flag, as the reset test below shows. The Wolf
		// played after it keeps full health, unlike the one in lane 1.
		played.OnPlayed();
		Assert.Equal(2, Play(played, 3).Health);
		Run(new CardDrawPiles().DrawPhaseSequence());

		Run(new FishHookGrab().PullHook(hooked));
		Assert.Same(hooked, Board.PlayerSlotsCopy[2].Card);
		Assert.Equal(4, hooked.Health);
		Run(new CardDrawPiles().DrawPhaseSequence());

		Run(new LeshyBossOpponent().ActivateProspector());
		// Lane 0 is empty. The three cards in lanes 1 to 3 become GoldNuggets at their full 2
		// health, with no sentry hit.
		Assert.All(Board.PlayerSlotsCopy.Skip(1), slot => Assert.Equal(("GoldNugget", 2), (slot.Card.Info.name, slot.Card.Health)));
	}

	[Fact]
	public void GeneratedCardsWaitForCombatOrGoStraightToAFreeLane()
	{
		Play(Card("Brood", 1, 2, true, Ability.DrawCopy), 0);
		Assert.Equal(new[] { "Brood" }, Waiting);
		Assert.Empty(Queued);
		// The copy waits until the opponent's combat phase ends, and only then moves into the
		// queue.
		Run(Turns.DoCombatPhase(false));
		Assert.Equal(new[] { "Brood" }, Queued);
		Assert.Empty(Waiting);

		Set(Plugin.configEnemyQueue, true);
		Play(Card("Fecund", 1, 2, true, Ability.DrawCopy), 1);
		Assert.Equal(new[] { "Brood", "Fecund" }, Queued.OrderBy(name => name));
		Assert.Empty(Waiting);

		// With three lanes taken, combat still finds the free one, whichever lane it tries first.
		for(int round = 0; round < 8; round++)
		{
			NewBattle();
			// QueueImmediate takes three of the four lanes. The eight rounds give the lane order
			// repeated chances to try a taken lane first.
			Enumerable.Range(0, 3).ToList().ForEach(lane => QueueImmediate(CardLoader.GetCardByName("Bee")));
			Plugin.cardQueue.Add(CardLoader.GetCardByName("Ant"));
			Run(Turns.DoCombatPhase(false));
			Assert.Empty(Waiting);
		}
	}

	[Fact]
	public void BattleResetDropsWaitingCardsAndTheBellAndDrawPhaseClearTheFlags()
	{
		Play(Card("Nest", 0, 1, true, Ability.DrawAnt), 0);
		Opponent.SpawnOpponent(new EncounterData());
		// Spawning an opponent, clearing its queue and laying a new board each empty the waiting
		// list on their own.
		Assert.Empty(Waiting);
		Play(Card("Nest", 0, 1, true, Ability.DrawAnt), 1);
		Turns.Opponent.ClearQueue();
		Assert.Empty(Waiting);
		Play(Card("Nest", 0, 1, true, Ability.DrawAnt), 2);
		new BoardManager3D().Initialize();
		Assert.Empty(Waiting);

		Card("Wolf", 1, 1, false).OnPlayed();
		Run(new ProspectorBossOpponent().StrikeGoldSequence());
		Assert.True(Plugin.activatingCard && Plugin.pickaxe);
		Turns.OnCombatBellRang();
		Assert.False(Plugin.activatingCard);
		Run(new CardDrawPiles().DrawPhaseSequence());
		// The bell clears only activatingCard. The pickaxe flag lasts until the next draw phase.
		Assert.False(Plugin.pickaxe);
	}

	[Fact]
	public void PublicHelpersPlaceCardsAndFoldThemIntoTheTurnPlan()
	{
		for(int lane = 0; lane < 4; lane++)
		{
			Assert.True(QueueImmediate(CardLoader.GetCardByName("Bee")));
		}
		// With all four lanes queued, a fifth card finds no lane and QueueImmediate returns false.
		Assert.False(QueueImmediate(CardLoader.GetCardByName("Bee")));
		Assert.Equal(4, Queued.Count);

		// Waiting cards go into the null entries from three turns ahead on; AddToQueue with one card
		// fills the first null entry of the turns still to come.
		EncounterData encounter = new EncounterData();
		encounter.turns.AddRange(new[] { null, "Bee", "Bee", null, "Bee" }.Select(name => new List<CardInfo> { name == null ? null : CardLoader.GetCardByName(name) }));
		Opponent opponent = Opponent.SpawnOpponent(encounter);
		Plugin.cardQueue.AddRange(new[] { "Wolf", "Elk" }.Select(CardLoader.GetCardByName));
		Assert.True(AddToQueue(ref opponent));
		Assert.True(AddToQueue(opponent, CardLoader.GetCardByName("Ant")));
		List<List<CardInfo>> plan = (List<List<CardInfo>>)turnPlan.GetValue(opponent);
		Assert.Equal(new[] { "Ant", null }, plan[0].Select(card => card?.name));
		// Both results keep the null and insert the cards ahead of it. plan[0] goes from [null] to
		// [Ant, null], and plan[3] from [null] to [Wolf, Elk, null].
		Assert.Equal(new[] { "Wolf", "Elk", null }, plan[3].Select(card => card?.name));

		// With fewer turns planned than that, they become new turns of at most four.
		opponent = Opponent.SpawnOpponent(new EncounterData());
		Plugin.cardQueue.AddRange(Enumerable.Repeat("Bee", 5).Select(CardLoader.GetCardByName));
		AddToQueue(ref opponent);
		// Five waiting Bees with no planned turns become two new turns, of 4 and 1, and the
		// waiting list ends empty.
		Assert.Equal(new[] { 4, 1 }, ((List<List<CardInfo>>)turnPlan.GetValue(opponent)).Select(turn => turn.Count));
		Assert.Empty(Waiting);
	}
}
