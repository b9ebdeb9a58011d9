// Stand-in for the card game's own code (DiskCardGame), which cannot be had here: cards, the board,
// turns, combat, the opponent and the ability behaviours that the plugin patches or calls, with the
// names the patches match and each ability's plain vanilla effect. It has no rules of its own beyond
// these: no deck, no costs, no stat icon buffs, and the player's sniper aims straight ahead.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DiskCardGame
{
	public enum Ability
	{
		Sniper, SplitStrike, TriStrike, CellTriStrike, AllStrike, Brittle, CorpseEater, ConduitNull, Sentry,
		DrawCopy, DrawCopyOnDeath, RandomCardOnDeath, CellDrawRandomCardOnDeath, DrawAnt, DrawRabbits,
		DrawNewHand, GemsDraw, BeesOnHit, DrawVesselOnHit, QuadrupleBones, BoneDigger
	}

	public enum CardTemple { Nature }

	public enum SpecialStatIcon { None, Corpse }

	// What the vanilla effects give the player, whoever owns the card.
	public static class Player
	{
		public static readonly List<CardInfo> Hand = new List<CardInfo>();
		public static int Bones;
	}

	public class CardModificationInfo
	{
		public int attackAdjustment;
		public int healthAdjustment;
		public List<Ability> abilities = new List<Ability>();
	}

	public class CardInfo : ScriptableObject
	{
		public int baseAttack;
		public int baseHealth;
		public List<Ability> abilities = new List<Ability>();
		public SpecialStatIcon SpecialStatIcon { get; set; }
		public List<CardModificationInfo> Mods { get; set; } = new List<CardModificationInfo>();
		public List<Ability> ModAbilities => Mods.SelectMany(mod => mod.abilities).ToList();

		public bool HasAbility(Ability ability)
		{
			return abilities.Contains(ability);
		}

		// A copy of the card as printed, without the mods it gained.
		public object Clone()
		{
			CardInfo copy = (CardInfo)MemberwiseClone();
			copy.abilities = new List<Ability>(abilities);
			copy.Mods = new List<CardModificationInfo>();
			return copy;
		}
	}

	// Every card of the stand-in's small pool is a Nature card.
	public static class CardLoader
	{
		private static readonly CardInfo[] cards = { Card("Squirrel", 0, 1), Card("Bee", 1, 1), Card("Ant", 1, 1), Card("Rabbit", 0, 1), Card("GoldNugget", 0, 2) };
		private static readonly CardInfo[] choosable = { Card("Wolf", 3, 2), Card("Elk", 2, 4), Card("Sparrow", 1, 2) };

		private static CardInfo Card(string name, int attack, int health)
		{
			CardInfo card = ScriptableObject.CreateInstance<CardInfo>();
			card.name = name;
			card.baseAttack = attack;
			card.baseHealth = health;
			return card;
		}

		public static CardInfo GetCardByName(string name)
		{
			return (CardInfo)cards.Concat(choosable).First(card => card.name == name).Clone();
		}

		public static CardInfo GetRandomChoosableCard(int randomSeed, CardTemple temple)
		{
			return (CardInfo)choosable[new System.Random(randomSeed).Next(choosable.Length)].Clone();
		}
	}

	public class PlayableCard : MonoBehaviour
	{
		private int damageTaken;
		public CardInfo Info { get; set; }
		public bool OpponentCard { get; set; }
		public CardSlot Slot { get; set; }
		public bool Dead { get; private set; }
		public int Attack => Info.baseAttack + Info.Mods.Sum(mod => mod.attackAdjustment) + GetStatIconAttackBuffs();
		public int Health => Info.baseHealth + Info.Mods.Sum(mod => mod.healthAdjustment) - damageTaken;
		internal List<TriggerReceiver> Receivers => gameObject.GetComponents<TriggerReceiver>().ToList();

		// A card on its own game object, carrying one behaviour for each ability that has one; a
		// behaviour is named after its ability, but for RandomCardOnDeath.
		public static PlayableCard Create(CardInfo info, bool opponentCard)
		{
			GameObject cardObject = new GameObject();
			PlayableCard card = cardObject.AddComponent<PlayableCard>();
			card.Info = info;
			card.OpponentCard = opponentCard;
			foreach(Ability ability in info.abilities.Concat(info.ModAbilities))
			{
				Type behaviour = Type.GetType("DiskCardGame." + (ability == Ability.RandomCardOnDeath ? "DrawRandomCardOnDeath" : ability.ToString()));
				if(behaviour != null)
				{
					cardObject.AddComponent(behaviour);
				}
			}
			return card;
		}

		public bool HasAbility(Ability ability)
		{
			return Info.HasAbility(ability) || Info.ModAbilities.Contains(ability);
		}

		public void OnPlayed()
		{
		}

		public int GetStatIconAttackBuffs()
		{
			return 0;
		}

		public IEnumerator TakeDamage(int damage, PlayableCard attacker)
		{
			damageTaken += damage;
			foreach(TriggerReceiver receiver in Receivers)
			{
				yield return receiver.OnTakeDamage(attacker);
			}
			if(Health <= 0)
			{
				yield return Die(false, attacker, true);
			}
		}

		// The death triggers fire while the card is still in its slot.
		public IEnumerator Die(bool wasSacrifice, PlayableCard killer, bool playSound)
		{
			if(Dead)
			{
				yield break;
			}
			Dead = true;
			foreach(TriggerReceiver receiver in Receivers)
			{
				if(receiver.RespondsToDie(wasSacrifice, killer))
				{
					yield return receiver.OnDie(wasSacrifice, killer);
				}
			}
			Slot.Card = null;
		}
	}

	public class HighlightedInteractable : MonoBehaviour
	{
	}

	public class CardSlot : HighlightedInteractable
	{
		public PlayableCard Card { get; set; }
		public CardSlot opposingSlot;
		public bool WithinConduitCircuit => ConduitCircuitManager.Instance.SlotIsWithinCircuit(this);
	}

	public class ConduitCircuitManager
	{
		public static ConduitCircuitManager Instance { get; } = new ConduitCircuitManager();

		// A slot is within a circuit when a ConduitNull card stands on each side of it in its row.
		public bool SlotIsWithinCircuit(CardSlot slot)
		{
			List<CardSlot> row = BoardManager.Instance.GetSlots(BoardManager.Instance.PlayerSlotsCopy.Contains(slot));
			int index = row.IndexOf(slot);
			Func<CardSlot, bool> conduit = other => other.Card != null && other.Card.Info.HasAbility(Ability.ConduitNull);
			return row.Take(index).Any(conduit) && row.Skip(index + 1).Any(conduit);
		}
	}

	public class BoardManager : MonoBehaviour
	{
		public static BoardManager Instance { get; protected set; }
		protected readonly List<CardSlot> playerSlots = new List<CardSlot>();
		protected readonly List<CardSlot> opponentSlots = new List<CardSlot>();
		public List<CardSlot> PlayerSlotsCopy => new List<CardSlot>(playerSlots);
		public List<CardSlot> OpponentSlotsCopy => new List<CardSlot>(opponentSlots);
		private List<CardSlot> allSlots => playerSlots.Concat(opponentSlots).ToList();

		public List<CardSlot> GetSlots(bool getPlayerSlots)
		{
			return getPlayerSlots ? PlayerSlotsCopy : OpponentSlotsCopy;
		}

		// The slots beside this one in its row, left before right.
		public List<CardSlot> GetAdjacentSlots(CardSlot slot)
		{
			List<CardSlot> row = GetSlots(playerSlots.Contains(slot));
			int index = row.IndexOf(slot);
			return row.Where((other, i) => i == index - 1 || i == index + 1).ToList();
		}

		public PlayableCard GetCardQueuedForSlot(CardSlot slot)
		{
			return TurnManager.Instance.Opponent.Queue.TryGetValue(slot, out PlayableCard card) ? card : null;
		}

		// The card lands in the slot at the call; the routine returned fires the triggers.
		public IEnumerator ResolveCardOnBoard(PlayableCard card, CardSlot slot, float tweenLength = 0.1f, Action landOnBoardCallback = null, bool resolveTriggers = true)
		{
			if(card.Slot != null)
			{
				card.Slot.Card = null;
			}
			card.Slot = slot;
			slot.Card = card;
			card.transform.position = slot.transform.position;
			return FireTriggers(card, landOnBoardCallback, resolveTriggers);
		}

		private IEnumerator FireTriggers(PlayableCard card, Action landOnBoardCallback, bool resolveTriggers)
		{
			landOnBoardCallback?.Invoke();
			List<PlayableCard> others = allSlots.Select(slot => slot.Card).Where(other => other != null && other != card).ToList();
			if(resolveTriggers)
			{
				foreach(TriggerReceiver receiver in card.Receivers)
				{
					yield return receiver.OnResolveOnBoard();
				}
				foreach(TriggerReceiver receiver in others.SelectMany(other => other.Receivers))
				{
					yield return receiver.OnOtherCardResolve(card);
				}
			}
			foreach(Sentry sentry in others.SelectMany(other => other.Receivers.OfType<Sentry>()))
			{
				if(sentry.RespondsToTrigger(card))
				{
					yield return card.TakeDamage(1, sentry.GetComponentInChildren<PlayableCard>());
				}
			}
		}
	}

	public class BoardManager3D : BoardManager
	{
		// Lays four lanes a side, each slot facing the one across from it.
		public void Initialize()
		{
			Instance = this;
			playerSlots.Clear();
			opponentSlots.Clear();
			for(int lane = 0; lane < 4; lane++)
			{
				playerSlots.Add(new GameObject().AddComponent<CardSlot>());
				opponentSlots.Add(new GameObject().AddComponent<CardSlot>());
				playerSlots[lane].transform.position = new Vector3(lane, 0, 0);
				opponentSlots[lane].transform.position = new Vector3(lane, 0, 1);
				playerSlots[lane].opposingSlot = opponentSlots[lane];
				opponentSlots[lane].opposingSlot = playerSlots[lane];
			}
		}
	}

	public class CombatPhaseManager
	{
		public static CombatPhaseManager Instance { get; } = new CombatPhaseManager();
		public int DirectDamage { get; set; }

		// Each attacking card is asked whether it is a sniper before it aims, then attacks across.
		public IEnumerator DoCombatPhase(bool playerIsAttacker)
		{
			foreach(CardSlot slot in BoardManager.Instance.GetSlots(playerIsAttacker))
			{
				if(slot.Card != null && !slot.Card.Dead && slot.Card.Attack > 0)
				{
					slot.Card.HasAbility(Ability.Sniper);
					yield return SlotAttackSlot(slot, slot.opposingSlot, 0f);
				}
			}
		}

		public IEnumerator SlotAttackSlot(CardSlot attackingSlot, CardSlot opposingSlot, float waitAfter)
		{
			PlayableCard attacker = attackingSlot.Card;
			// The attack's animation takes a frame.
			yield return null;
			if(opposingSlot.Card != null)
			{
				yield return opposingSlot.Card.TakeDamage(attacker.Attack, attacker);
			}
			else
			{
				DirectDamage += attacker.Attack;
			}
		}
	}

	public class TurnManager
	{
		public static TurnManager Instance { get; } = new TurnManager();
		public bool IsPlayerTurn { get; set; } = true;
		public bool IsPlayerMainPhase { get; set; } = true;
		public Opponent Opponent { get; set; }

		public void OnCombatBellRang()
		{
			IsPlayerMainPhase = false;
		}

		public IEnumerator DoCombatPhase(bool playerIsAttacker)
		{
			yield return CombatPhaseManager.Instance.DoCombatPhase(playerIsAttacker);
			foreach(PlayableCard card in BoardManager.Instance.GetSlots(playerIsAttacker).Select(slot => slot.Card).Where(card => card != null).ToList())
			{
				foreach(TriggerReceiver receiver in card.Receivers)
				{
					yield return receiver.OnTurnEnd(playerIsAttacker);
				}
			}
			if(!playerIsAttacker)
			{
				Opponent.NumTurnsTaken++;
			}
		}
	}

	public class EncounterData
	{
		public List<List<CardInfo>> turns = new List<List<CardInfo>>();
	}

	public class Opponent
	{
		public Dictionary<CardSlot, PlayableCard> Queue { get; } = new Dictionary<CardSlot, PlayableCard>();
		internal List<List<CardInfo>> TurnPlan { get; private set; }
		internal int NumTurnsTaken { get; set; }

		public static Opponent SpawnOpponent(EncounterData encounterData)
		{
			TurnManager.Instance.Opponent = new Opponent { TurnPlan = encounterData.turns.Select(turn => new List<CardInfo>(turn)).ToList() };
			return TurnManager.Instance.Opponent;
		}

		// The card then waits in the queue for that slot.
		public IEnumerator QueueCard(CardInfo cardInfo, CardSlot slot)
		{
			Queue[slot] = PlayableCard.Create(cardInfo, true);
			yield break;
		}

		public void ClearQueue()
		{
			Queue.Clear();
		}

		// The pickaxe: each of the player's cards becomes a GoldNugget resolved in its slot.
		protected static IEnumerator StrikeGold()
		{
			foreach(CardSlot slot in BoardManager.Instance.PlayerSlotsCopy.Where(slot => slot.Card != null))
			{
				slot.Card = null;
				yield return BoardManager.Instance.ResolveCardOnBoard(PlayableCard.Create(CardLoader.GetCardByName("GoldNugget"), false), slot);
			}
		}
	}

	public class LeshyBossOpponent : Opponent
	{
		public IEnumerator ActivateProspector()
		{
			yield return StrikeGold();
		}
	}

	public class ProspectorBossOpponent : Opponent
	{
		public IEnumerator StrikeGoldSequence()
		{
			yield return StrikeGold();
		}
	}

	public class FishHookGrab
	{
		// The hooked opponent card is moved to the player's side, into the slot across from it.
		public IEnumerator PullHook(PlayableCard card)
		{
			card.OpponentCard = false;
			yield return BoardManager.Instance.ResolveCardOnBoard(card, card.Slot.opposingSlot, 0.1f, null, false);
		}
	}

	public class CardDrawPiles
	{
		public IEnumerator DrawPhaseSequence()
		{
			Player.Hand.Add(CardLoader.GetCardByName("Squirrel"));
			yield break;
		}
	}

	public class TriggerReceiver : MonoBehaviour
	{
		protected PlayableCard Card => GetComponentInChildren<PlayableCard>();

		protected static IEnumerator Nothing()
		{
			yield break;
		}

		public virtual IEnumerator OnResolveOnBoard() => Nothing();
		public virtual IEnumerator OnOtherCardResolve(PlayableCard otherCard) => Nothing();
		public virtual IEnumerator OnTakeDamage(PlayableCard source) => Nothing();
		public virtual bool RespondsToDie(bool wasSacrifice, PlayableCard killer) => true;
		public virtual IEnumerator OnDie(bool wasSacrifice, PlayableCard killer) => Nothing();
		public virtual IEnumerator OnTurnEnd(bool playerTurnEnd) => Nothing();

		protected IEnumerator Draw(CardInfo card)
		{
			Player.Hand.Add(card);
			yield break;
		}

		protected static CardInfo RandomCard()
		{
			return CardLoader.GetRandomChoosableCard(new System.Random().Next(), CardTemple.Nature);
		}
	}

	public class DrawCopy : TriggerReceiver
	{
		public override IEnumerator OnResolveOnBoard() => Draw((CardInfo)Card.Info.Clone());
	}

	public class DrawAnt : TriggerReceiver
	{
		public override IEnumerator OnResolveOnBoard() => Draw(CardLoader.GetCardByName("Ant"));
	}

	public class DrawRabbits : TriggerReceiver
	{
		public override IEnumerator OnResolveOnBoard() => Draw(CardLoader.GetCardByName("Rabbit"));
	}

	public class DrawNewHand : TriggerReceiver
	{
		public override IEnumerator OnResolveOnBoard()
		{
			for(int i = 0; i < 4; i++)
			{
				yield return Draw(RandomCard());
			}
		}
	}

	public class GemsDraw : TriggerReceiver
	{
		public override IEnumerator OnOtherCardResolve(PlayableCard otherCard) => Draw(RandomCard());
	}

	public class BeesOnHit : TriggerReceiver
	{
		public override IEnumerator OnTakeDamage(PlayableCard source) => Draw(CardLoader.GetCardByName("Bee"));
	}

	public class DrawVesselOnHit : TriggerReceiver
	{
		public override IEnumerator OnTakeDamage(PlayableCard source) => Draw(CardLoader.GetCardByName("Squirrel"));
	}

	public class DrawCopyOnDeath : TriggerReceiver
	{
		public override IEnumerator OnDie(bool wasSacrifice, PlayableCard killer) => Draw((CardInfo)Card.Info.Clone());
	}

	public class DrawRandomCardOnDeath : TriggerReceiver
	{
		public override IEnumerator OnDie(bool wasSacrifice, PlayableCard killer) => Draw(RandomCard());
	}

	public class CellDrawRandomCardOnDeath : TriggerReceiver
	{
		public override bool RespondsToDie(bool wasSacrifice, PlayableCard killer) => Card.Slot.WithinConduitCircuit;
		public override IEnumerator OnDie(bool wasSacrifice, PlayableCard killer) => Draw(RandomCard());
	}

	public class QuadrupleBones : TriggerReceiver
	{
		public override IEnumerator OnDie(bool wasSacrifice, PlayableCard killer)
		{
			Player.Bones += 4;
			yield break;
		}
	}

	public class BoneDigger : TriggerReceiver
	{
		public override IEnumerator OnTurnEnd(bool playerTurnEnd)
		{
			Player.Bones += 1;
			yield break;
		}
	}

	// Sentry hits a card that enters the slot across from it, while both live.
	public class Sentry : TriggerReceiver
	{
		public bool RespondsToTrigger(PlayableCard otherCard)
		{
			return otherCard.Slot == Card.Slot.opposingSlot && !Card.Dead && !otherCard.Dead;
		}
	}
}
