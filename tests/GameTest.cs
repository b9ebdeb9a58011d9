/*
 * All tests share static state, so parallel runs are switched off and NewBattle resets each piece
 * by hand. That state is the plugin's lists and flags, Player's hand and bones, and the board,
 * turn and combat singletons. Run starts a routine on the board and drains every frame, so a test
 * sees the result after all triggers and nested routines have finished.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using DiskCardGame;
using UnityEngine;
using VAP;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Loads the plugin once, as the loader does, from a cfg file written first; then each test gets a
// new board and opponent on the opponent's turn, and its settings back afterwards.
public abstract class GameTest : IDisposable
{
	private readonly List<Action> restore = new List<Action>();

	static GameTest()
	{
		Directory.CreateDirectory(Path.Combine("BepInEx", "config"));
		// The file must exist before the plugin is constructed, because ConfigFile reads it only
		// once and Bind takes saved values only from what it read then. Keys left out of the file
		// come back with their defaults.
		File.WriteAllText(Path.Combine("BepInEx", "config", "valrorel.inscryption.vap.cfg"),
			"[Enemy Ability Active]\nEnemy Sniper = 1\nEnemy Undying = true\n\n[Sentry Tweaks]\nBrittle Sentry = true\n\n[Special Snipers]\nSniper Style for specific Cards = Hunter-3, Stalker-4, Stalker-x\n");
		new GameObject().AddComponent<Plugin>();
	}

	protected GameTest()
	{
		NewBattle();
	}

	public void Dispose()
	{
		restore.ForEach(action => action());
	}

	protected static void NewBattle()
	{
		new BoardManager3D().Initialize();
		// SpawnOpponent replaces the turn manager's opponent. ClearQueue then empties that
		// opponent's queue, and, as a later test shows, the plugin's waiting list as well.
		Opponent.SpawnOpponent(new EncounterData()).ClearQueue();
		Turns.IsPlayerTurn = Turns.IsPlayerMainPhase = false;
		Plugin.sniperAttacking = false;
		Player.Hand.Clear();
		Player.Bones = 0;
		CombatPhaseManager.Instance.DirectDamage = 0;
	}

	protected static BoardManager Board => BoardManager.Instance;
	protected static TurnManager Turns => TurnManager.Instance;
	protected static List<string> Waiting => Plugin.cardQueue.Select(card => card.name).ToList();
	protected static List<string> Queued => Board.OpponentSlotsCopy.Select(slot => Board.GetCardQueuedForSlot(slot)?.Info.name).Where(name => name != null).ToList();
	protected static List<string> Hand => Player.Hand.Select(card => card.name).ToList();

	protected void Set<T>(ConfigEntry<T> entry, T value)
	{
		T old = entry.Value;
		// Undo actions are inserted at the front, so they run newest first. If one entry is set
		// twice in a test, it ends on its value from before the test.
		restore.Insert(0, () => entry.Value = old);
		entry.Value = value;
	}

	protected static PlayableCard Card(string name, int attack, int health, bool opponentCard, params Ability[] abilities)
	{
		CardInfo info = ScriptableObject.CreateInstance<CardInfo>();
		info.name = name;
		info.baseAttack = attack;
		info.baseHealth = health;
		info.abilities.AddRange(abilities);
		return PlayableCard.Create(info, opponentCard);
	}

	/// <summary>
	/// The card joins its own side's row and has fired all its triggers, sentry shots included, by
	/// the time it is returned.
	/// </summary>
	protected static PlayableCard Play(PlayableCard card, int lane)
	{
		Run(Board.ResolveCardOnBoard(card, Board.GetSlots(!card.OpponentCard)[lane]));
		return card;
	}

	protected static void Run(IEnumerator routine)
	{
		Board.StartCoroutine(routine);
		MonoBehaviour.RunFrames();
	}

	protected static void PlayerTurn(bool playerTurn)
	{
		Turns.IsPlayerTurn = Turns.IsPlayerMainPhase = playerTurn;
	}
}
