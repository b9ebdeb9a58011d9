// Does the loader's part and the game's part, on the stand-ins in stubs/: loads the plugin as the
// loader does, lays the board, spawns an opponent and plays one short round through the game's own
// calls. Settings come from BepInEx/config/valrorel.inscryption.vap.cfg under the working directory.
using System;
using System.Linq;
using DiskCardGame;
using UnityEngine;
using VAP;

// Constructing the plugin reads its settings file. AddComponent then runs its Awake at once,
// standing in for the loader starting it.
new GameObject().AddComponent<Plugin>();
// Initialize sets BoardManager.Instance and SpawnOpponent sets TurnManager's opponent. Both must
// run before the two singletons are read on the next lines.
new BoardManager3D().Initialize();
Opponent.SpawnOpponent(new EncounterData());
BoardManager board = BoardManager.Instance;
TurnManager turns = TurnManager.Instance;

void Play(PlayableCard card, int lane)
{
	// ResolveCardOnBoard puts the card in the slot at once, and the routine it returns fires the
	// triggers. RunFrames drains that routine and any routine it starts. GetSlots(true) is the
	// player's row, so !card.OpponentCard picks the row of the card's own side.
	board.StartCoroutine(board.ResolveCardOnBoard(card, board.GetSlots(!card.OpponentCard)[lane]));
	MonoBehaviour.RunFrames();
}

PlayableCard Card(string name, int attack, int health, params Ability[] abilities)
{
	CardInfo info = ScriptableObject.CreateInstance<CardInfo>();
	info.name = name;
	info.baseAttack = attack;
	info.baseHealth = health;
	info.abilities.AddRange(abilities);
	// The card belongs to whichever side is taking its turn, so the opponent's cards below are
	// made only after IsPlayerTurn is set to false.
	return PlayableCard.Create(info, !turns.IsPlayerTurn);
}

string Show(PlayableCard card) => card == null ? "-" : $"{card.Info.name} {card.Attack}/{card.Health}";

void Print(string step)
{
	Console.WriteLine($"== {step}");
	for(int lane = 0; lane < 4; lane++)
	{
		// The queued column reads the opponent's queue for the lane, where generated cards can
		// wait for a later turn.
		Console.WriteLine($"lane {lane}: player {Show(board.PlayerSlotsCopy[lane].Card)} | opponent {Show(board.OpponentSlotsCopy[lane].Card)} | queued {Show(board.GetCardQueuedForSlot(board.OpponentSlotsCopy[lane]))}");
	}
	// The waiting list is the plugin's own: cards the opponent has gained but not yet placed,
	// which would otherwise have gone to the player's hand.
	Console.WriteLine($"waiting: [{string.Join(", ", Plugin.cardQueue.Select(card => card.name))}]  player's hand: [{string.Join(", ", Player.Hand.Select(card => card.name))}]  direct damage: {CombatPhaseManager.Instance.DirectDamage}");
}

Play(Card("Wolf", 3, 2), 0);
Play(Card("Elk", 2, 4), 2);
Play(Card("Sparrow", 2, 2), 3);
Print("the player's cards");

// From here the new cards are opponent cards, so what their abilities draw goes to the waiting
// list and not to the player's hand.
turns.IsPlayerTurn = turns.IsPlayerMainPhase = false;
Play(Card("Fecund", 1, 2, Ability.DrawCopy), 0);
Play(Card("Marksman", 1, 3, Ability.Sniper), 1);
Play(Card("Hive", 0, 3, Ability.BeesOnHit), 2);
Play(Card("Undying", 1, 1, Ability.DrawCopyOnDeath), 3);
Print("the opponent resolves a sniper, a Fecundity card, a BeesOnHit card and an Undying card");

turns.IsPlayerTurn = turns.IsPlayerMainPhase = true;
// The bell only clears IsPlayerMainPhase here. The attacks and the attacking side's end-of-turn
// triggers come from DoCombatPhase.
turns.OnCombatBellRang();
board.StartCoroutine(turns.DoCombatPhase(true));
MonoBehaviour.RunFrames();
Print("the player's cards attack");

// With IsPlayerTurn false the opponent attacks. The end of its combat phase counts a turn taken,
// and, as the tests show, it is also when waiting cards move into the opponent's queue.
turns.IsPlayerTurn = false;
board.StartCoroutine(turns.DoCombatPhase(false));
MonoBehaviour.RunFrames();
Print("the opponent's combat phase");
