/*
 * Makes opponent cards that would create, draw or copy cards feed an opponent play queue instead,
 * and reworks how Sniper and Sentry pick targets, all through Harmony prefixes and postfixes.
 * Awake binds the settings and applies every patch, after which the patches talk only through the
 * static fields of Plugin. cardQueue holds cards waiting for a lane. recentlyQueued marks lanes
 * filled since the last combat bell. cardMap and slotMap hold card snapshots and ownership, keyed
 * by world position. dmgMap and snipersAttacked limit sniper hits within one combat. Generated
 * cards are placed at once by SendToQueue or wait until the DoCombatPhase prefix places them, and
 * the bell, ClearQueue and SpawnOpponent patches reset the shared state.
 */
using System;
using UnityEngine;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using DiskCardGame;
using Pixelplacement;
using static DiskCardGame.CardLoader;
using Object = UnityEngine.Object;

namespace VAP 
{
	[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
	public class Plugin : BaseUnityPlugin
	{	
		private const string PluginGuid = "valrorel.inscryption.vap";
		private const string PluginName = "Vanilla Abilities Patch";
		private const string PluginVersion = "0.4.4";
		
		internal static ManualLogSource Log;
		
		public static int boardRows = 3;
		/// <summary>
		/// Lane count used by the queue placement, corpse count and sentry loops and by the
		/// sniper's board-slot search; those loops index only the first boardCols entries of each
		/// slot list.
		/// </summary>
		public static int boardCols = 4;
		/// <summary>
		/// Shared generator; its Next() values serve as seeds for random card picks.
		/// </summary>
		public static System.Random rand = new System.Random();
		public static bool firstBoardActivation = true;
		public static bool firstPlay = true;
		/// <summary>
		/// Set when a card is played or a fish hook pulls. While true, the bifurcated sentry rule
		/// never fires, so a card that arrives this way is not shot.
		/// </summary>
		public static bool activatingCard = false;
		/// <summary>
		/// Set by the prospector patches. Every card resolved or played other than GoldNugget
		/// clears it, as do the draw phase, combat phase and ClearQueue, and the sentry rule stays
		/// silent while it is set.
		/// </summary>
		public static bool pickaxe = false;
		/// <summary>
		/// Read by the combat-phase placement to decide whether to rescan the queue for CorpseEater
		/// cards; the resets set it false.
		/// </summary>
		public static bool queueHasEater = false;
		/// <summary>
		/// One-shot flag consumed by the SlotAttackSlot prefix: while it is set, the next
		/// SlotAttackSlot call is skipped and the flag cleared.
		/// </summary>
		public static bool sniperAttacking = false;
        /// <summary>
        /// Copy taken once in Awake, so changing Brittle Sentry while the game runs has no effect
        /// until the plugin loads again.
        /// </summary>
        public static bool configBrittleSentryValue = false;
        /// <summary>
        /// Pending opponent cards. SendToQueue pushes to the front, the other producers append to
        /// the back, and placement always takes index 0.
        /// </summary>
        public static List<CardInfo> cardQueue = new List<CardInfo>();
		public static List<CardInfo> newRespawns = new List<CardInfo>();
		/// <summary>
		/// Lane indices, 0 to boardCols-1, that already received a queued card since the last
		/// combat bell or ClearQueue; none of the placement loops reuse them.
		/// </summary>
		public static List<int> recentlyQueued = new List<int>();
		/// <summary>
		/// Trimmed "name-digit" entries parsed from the Sniper Style setting.
		/// </summary>
		public static List<string> configSniperList = new List<string>();
		public static List<CardSlot> oppSlots = new List<CardSlot>();
        public static List<HighlightedInteractable> oppQueue = new List<HighlightedInteractable>();
        /// <summary>
        /// CardInfo snapshots keyed by the world position of a card's DrawCopyOnDeath, DrawCopy or
        /// Sentry component. The copy and death patches look them up by their own transform
        /// position and remove them once used.
        /// </summary>
        public static Dictionary<Vector3, CardInfo> cardMap = new Dictionary<Vector3, CardInfo>();
        /// <summary>
        /// Maps a TriggerReceiver position to whether the card there belonged to the opponent.
        /// Entries are only added when the key is absent, so the first owner recorded at a position
        /// stays.
        /// </summary>
        public static Dictionary<Vector3, Boolean> slotMap = new Dictionary<Vector3, Boolean>();
        /// <summary>
        /// Sniper damage added up per target slot within one combat; cleared at the bell,
        /// ClearQueue and SpawnOpponent.
        /// </summary>
        public static Dictionary<CardSlot, int> dmgMap = new Dictionary<CardSlot, int>();
        /// <summary>
        /// Snipers that have already aimed this combat, so repeated HasAbility queries do not
        /// attack again.
        /// </summary>
        public static List<PlayableCard> snipersAttacked = new List<PlayableCard>();
        /// <summary>
        /// Folder of the plugin assembly, found by removing the file name from its path.
        /// </summary>
        private static string baseLoc;
		/// <summary>
		/// Each patch reads these through Value on every call, so edits apply live, except
		/// configBrittleSentry and configSniperAI, which Awake copies or parses once.
		/// </summary>
		internal static ConfigEntry<bool> configEnemyUndying;
		internal static ConfigEntry<bool> configEnemyRandom;
		internal static ConfigEntry<bool> configEnemyFecundity;
        internal static ConfigEntry<bool> configEnemySentry;
        internal static ConfigEntry<bool> configEnemyQueue;
		internal static ConfigEntry<bool> configEnemyOnHit;
		internal static ConfigEntry<bool> configEnemyBee;
		internal static ConfigEntry<bool> configEnemyVessel;
		internal static ConfigEntry<bool> configEnemyAnt;
		internal static ConfigEntry<bool> configEnemyRabbit;
		internal static ConfigEntry<bool> configBrittleSentry;
        internal static ConfigEntry<bool> configBonelessTerrain;
		internal static ConfigEntry<bool> configEnemyCorpseEater;
		internal static ConfigEntry<bool> configEnemySniperPersistent;
		internal static ConfigEntry<string> configEnemyVesselOnHit;
		internal static ConfigEntry<string> configSniperAI;
		internal static ConfigEntry<int> configEnemySniper;
        void Awake()
		{
			Logger.LogInfo("Loaded Vanilla Abilities Patch!");
			// PatchAll applies every HarmonyPatch-marked class in this assembly, including both
			// nested classes below.
			new Harmony(PluginGuid).PatchAll();
			baseLoc = Info.Location.Replace("vap.dll", "");
			configEnemyQueue = Config.Bind<bool>("Enemy Ability Active", "Enemy Immediate Queue", false, "True puts generated cards on board, false puts them in turn sequence");
			configEnemyUndying = Config.Bind<bool>("Enemy Ability Active", "Enemy Undying", true, "True sends copy of card to queue when dying");
			configEnemyRandom = Config.Bind<bool>("Enemy Ability Active", "Enemy RandomCardOnDeath", true, "True sends random card to queue when dying");
			configEnemyFecundity = Config.Bind<bool>("Enemy Ability Active", "Enemy Fecundity", true, "True sends copy of card to queue when played");
			configEnemyOnHit = Config.Bind<bool>("Enemy Ability Active", "Enemy Cards On Hit", true, "True Enables All OnHit Cards to queue or placed on board");
			configEnemyAnt = Config.Bind<bool>("Enemy On Play Cards to Board", "Enemy Ants On Play", false, "True sends copy of card to queue when played");
			configEnemyRabbit = Config.Bind<bool>("Enemy On Play Cards to Board", "Enemy Rabbit On Play", false, "True sends copy of card to queue when played");
			configEnemyBee = Config.Bind<bool>("Enemy On Hit Cards to Board", "Enemy Bees On Hit", false, "True sends copy of card to queue when hit");
			configEnemyVessel = Config.Bind<bool>("Enemy On Hit Cards to Board", "Enemy Ants On Hit", false, "True sends copy of card to queue when hit");
			configEnemySniper = Config.Bind<int>("Enemy Ability Active", "Enemy Sniper", 2, "0 attacks directly down, 1 attacks player's card with highest attack, 2 attacks lowest health, 3 attacks highest health, 4 aims for empty slot");
			configEnemySentry = Config.Bind<bool>("Sentry Tweaks", "Bifurcated Sentry", false, "True triggers Sentry only where bifurcated aims. Trifurcated, AttackAll also affect sentry");
			configBrittleSentry = Config.Bind<bool>("Sentry Tweaks", "Brittle Sentry", false, "True makes a brittle sentry attack the moving card and then break");
			configBrittleSentryValue = configBrittleSentry.Value;
			configSniperAI = Config.Bind<string>("Special Snipers", "Sniper Style for specific Cards", "NevMechaSniperBot-3, DBDTheHuntress-1", "Cards with special targetting. Ex: NevMechaSniperBot-3, DBDTheHuntress-1");
			configEnemySniperPersistent = Config.Bind<bool>("Special Snipers", "Sniper aiming for empty slots always attacks", true, "If there are no empty slots for sniper to attack, false doesn't attack, true attacks by default method");
			// An empty setting still yields one empty entry after splitting. No "name-" prefix
			// matches it, so it has no effect.
			string[] snipers = configSniperAI.Value.Split(',');
			foreach(string s in snipers)
			{
				configSniperList.Add(s.Trim());
			}
		}
		/// <summary>
		/// Holds two prefixes. One patches PlayableCard.HasAbility through the class attribute, the
		/// other patches CombatPhaseManager.SlotAttackSlot through its own attribute, and the two
		/// work together through sniperAttacking.
		/// </summary>
		[HarmonyPatch(typeof(PlayableCard), "HasAbility")]
		public class EnemyAbilityFix
		{
			/// <summary>
			/// Returning false from a Harmony prefix skips the original and leaves HasAbility
			/// answering false. For opponent cards this hides three abilities from the game and,
			/// for snipers, replaces the game's targeting with attacks started here. Player cards
			/// and all other abilities fall through to the original.
			/// </summary>
			public static bool Prefix(PlayableCard __instance, Ability ability)
			{
				if(__instance.OpponentCard)
				{
					// These three are handled by the queue patches below, so the game's own code
					// must not act on them for opponent cards.
					if(ability == Ability.CorpseEater || ability == Ability.RandomCardOnDeath || ability == Ability.DrawCopyOnDeath)
					{
						return false;
					}
					else if(ability == Ability.Sniper && __instance.Info != null) 
					{
						// The check goes to CardInfo, not PlayableCard.HasAbility, which would
						// recurse into this same prefix.
						if(__instance.Info.HasAbility(Ability.Sniper) || __instance.Info.ModAbilities.Contains(Ability.Sniper))
						{
							// -1 means no per-card style was found in the special sniper list.
							int sniperAI = -1;
							if(configSniperList.Count > 0)
							{
								for(int i = 0; i < configSniperList.Count; i++)
								{
									// The entry must start with the card name and a dash. When
									// several entries match, the last one wins.
									if(configSniperList.ElementAt(i).StartsWith(__instance.Info.name + "-"))
									{
										string card = configSniperList.ElementAt(i);
										// The last character of the entry, minus '0', gives the
										// style digit. For "NevMechaSniperBot-3" that is 3. A
										// letter there gives a value above 4, which is ignored.
										// Only the final digit is read.
										if(card.ElementAt(card.Count() - 1) - '0' < 5)
										{
											sniperAI = card.ElementAt(card.Count() - 1) - '0';
										}
									}
								}
							}
							// A style above -1 from the list overrides the global setting, even
							// when the global setting is 0 (attack straight down). A sniper aims
							// once per combat, however often the game asks.
							if((configEnemySniper.Value > 0 || sniperAI > -1) && !snipersAttacked.Contains(__instance))
							{
								snipersAttacked.Add(__instance);
								if(sniperAI < 0)
								{
									sniperAI = configEnemySniper.Value;
								}
								// Player-side slots the targeting ranks. Indices into this list
								// are what playerTarget holds.
								List<CardSlot> playerSlots = BoardManager.Instance.PlayerSlotsCopy;
								// Ranking trackers. lowestHealth starts at 20, so style 2 only
								// picks cards below 20 health. highestAttack starts at 0, so style
								// 1 only picks cards with attack above 0. Strict comparisons keep
								// the first slot on ties. empty ranks style 4 slots: 0 for
								// opposite, 1 for a neighbouring lane, 2 for any other, and 9
								// while none has been found.
								int playerTarget = -1;
								int splitAttack = 1;
								int lowestHealth = 20;
								int highestHealth = -1;
								int highestAttack = 0;
								int empty = 9;
								if (__instance.HasAbility(Ability.SplitStrike))
								{
									splitAttack = 2;
								} 
								// By operator precedence this means TriStrike, or CellTriStrike
								// while the sniper's slot is in a conduit circuit, and it gives
								// three passes.
								if (__instance.HasAbility(Ability.TriStrike) || __instance.HasAbility(Ability.CellTriStrike) && __instance.Slot.WithinConduitCircuit)
								{
									splitAttack = 3;
								}
								// Each pass ranks slots and attacks once. The trackers are not
								// reset between passes, so later passes usually pick the same
								// target again. Example: a SplitStrike sniper with attack 1 and a
								// target of health 2 records 1 on pass one and 2 on pass two,
								// attacking both times. With attack 2, pass two sees 2 < 2 fail
								// and does not attack.
								for(int i = 0; i < splitAttack; i++)
								{
									for(int j = 0; j < playerSlots.Count; j++)
									{
										if(playerSlots[j] != null && playerSlots[j].Card != null)
										{
											if(sniperAI == 1 && playerSlots[j].Card.Attack > highestAttack)
											{
												highestAttack = playerSlots[j].Card.Attack;
												playerTarget = j;
											}
											if(sniperAI == 2 && playerSlots[j].Card.Health < lowestHealth)
											{
												lowestHealth = playerSlots[j].Card.Health;
												playerTarget = j;
											}
											if(sniperAI == 3 && playerSlots[j].Card.Health > highestHealth)
											{
												highestHealth = playerSlots[j].Card.Health;
												playerTarget = j;
											}
										}
										else if(sniperAI == 4 && playerSlots[j].Card == null)
										{
											// The sniper's neighbouring slots; their opposing
											// slots are the diagonal player lanes.
											List<CardSlot> adjacentSlots = BoardManager.Instance.GetAdjacentSlots(__instance.Slot);
											if(__instance.Slot.opposingSlot == playerSlots[j])
											{
												empty = 0;
												playerTarget = j;
											}
											else if(empty != 0 && adjacentSlots.Count > 0)
											{
												// The first and last entries cover both neighbours,
												// or the single one at a board edge. Example: a
												// sniper in lane 1 with empty player lanes 0 and 3
												// gets rank 1 at lane 0, and lane 3 cannot displace
												// it.
												if(adjacentSlots.ElementAt(0).opposingSlot == playerSlots[j] || adjacentSlots.ElementAt(adjacentSlots.Count - 1).opposingSlot == playerSlots[j])
												{
													empty = 1;
													playerTarget = j;
													continue;
												}
											}
											// Rank 2 is taken only while nothing better exists, so
											// the first such empty slot is kept.
											if(empty > 2)
											{
												empty = 2;
												playerTarget = j;
											}
										}
									}
									// A target exists, so the matching board slot is found and
									// attacked, subject to the damage map.
									if(playerTarget > -1)
									{
										CardSlot target = new CardSlot();
										for(int j = 0; j < boardCols; j++)
										{
											// This matches a live card, or style 4's empty slot, in
											// one of the first boardCols slots.
											if(BoardManager.Instance.GetSlots(true).ElementAt(j).Card?.Dead != true && BoardManager.Instance.GetSlots(true).ElementAt(j).Equals(playerSlots[playerTarget]))
											{
												target = BoardManager.Instance.GetSlots(true).ElementAt(j);
												target.Card = BoardManager.Instance.GetSlots(true).ElementAt(j).Card;
												// dmgMap adds up sniper damage dealt to each slot
												// during this combat. Once the total reaches the
												// card's health, or the slot is empty, later passes
												// skip that slot, so no hits are wasted on a card
												// that is already doomed.
												if(dmgMap.ContainsKey(BoardManager.Instance.GetSlots(true).ElementAt(j)))
												{
													if(dmgMap[BoardManager.Instance.GetSlots(true).ElementAt(j)] < BoardManager.Instance.GetSlots(true).ElementAt(j).Card?.Health)
													{
														int tmp = dmgMap[BoardManager.Instance.GetSlots(true).ElementAt(j)] + __instance.Attack;
														dmgMap.Remove(BoardManager.Instance.GetSlots(true).ElementAt(j));
														dmgMap.Add(BoardManager.Instance.GetSlots(true).ElementAt(j), tmp);
														// With multiple strikes, the 0.1 delay staggers the
														// queued attacks. The flag is cleared first so that
														// an earlier pass's flag does not cancel this attack.
														sniperAttacking = false;
														BoardManager.Instance.StartCoroutine(CombatPhaseManager.Instance.SlotAttackSlot(__instance.Slot, target, splitAttack > 1 ? 0.1f : 0.0f));
														sniperAttacking = true;
													}
												}
												else
												{
													dmgMap.Add(BoardManager.Instance.GetSlots(true).ElementAt(j), __instance.Attack);
													sniperAttacking = false;
													BoardManager.Instance.StartCoroutine(CombatPhaseManager.Instance.SlotAttackSlot(__instance.Slot, target, splitAttack > 1 ? 0.1f : 0.0f));
													sniperAttacking = true;
												}
												// Ends the slot search after the first match.
												j = boardCols;
											}
										}
									}
									else if(configEnemySniperPersistent.Value && sniperAI == 4 && configEnemySniper.Value != 4)
									{
										sniperAI = configEnemySniper.Value;
										splitAttack = splitAttack + 1;
									}
									else if(configEnemySniperPersistent.Value && sniperAI != 4 && configEnemySniper.Value != 4)
									{
										sniperAI = 4;
										splitAttack = splitAttack + 1;
									}
								}
							}
							// Reported as absent even on repeat calls after the sniper has aimed,
							// so the game never runs its own sniper targeting for opponent cards.
							return false;
						}
					}
				}
				return true;
			}
			[HarmonyPatch(typeof(CombatPhaseManager), "SlotAttackSlot")]
			public static bool Prefix()
			{
				if(sniperAttacking)
				{
					sniperAttacking = false;
					return false;
				}
				return true;
			}
		}
		/// <summary>
		/// The methods marked with HarmonyPatch each patch their own named target. SendToQueue,
		/// QueueImmediate and the two AddToQueue overloads are plain helpers called by those
		/// patches.
		/// </summary>
		[HarmonyPatch]
		public static class CombatManagerAccess
		{	//Cards queued via generated means
			/// <summary>
			/// Pushes the card to the front of cardQueue, then tries the lanes in the order
			/// CustomList.Randomize returns. The first lane that is neither in recentlyQueued nor
			/// already holding a queued card receives the front card. At most one card is placed
			/// per call. If no lane is free, the card stays at the front for the combat-phase
			/// placement.
			/// </summary>
			public static void SendToQueue(CardInfo newCard)
			{
				if(cardQueue.Count > 0)
				{
					cardQueue.Insert(0, newCard);
				}
				else
				{
					cardQueue.Add(newCard);
				}
                int lanes = boardCols;
				int[] arr = new int[lanes];
				for(int i = 0; i < lanes; i++)
				{
					arr[i] = i;
				}
				IEnumerable<int> randomized = CustomList.Randomize<int>(arr);
				
				for(int i = 0; i < lanes; i++)
				{
					arr[i] = randomized.ElementAt(i);
				}
				for(int i = 0; i < lanes; i++)
				{
					if(cardQueue.Count > 0)
					{
						CardSlot slot = BoardManager.Instance.OpponentSlotsCopy[arr[i]];
						if(!recentlyQueued.Contains(arr[i]) && BoardManager.Instance.GetCardQueuedForSlot(slot) == null)
						{
							// QueueCard is a coroutine, so it is started on the board manager
							// rather than called directly.
							BoardManager.Instance.StartCoroutine(TurnManager.Instance.Opponent.QueueCard(cardQueue.First(), slot));
							recentlyQueued.Add(arr[i]);
							cardQueue.RemoveAt(0);
							return;
						}
					}
				}
			}	//Cards queued or played immediately
			/// <summary>
			/// Same lane search as SendToQueue but on a one-card local list, leaving cardQueue
			/// untouched. Returns true if a lane took the card, false if every lane was used or
			/// occupied.
			/// </summary>
			public static Boolean QueueImmediate(CardInfo newCard)
			{
				List<CardInfo> tmp = new List<CardInfo>();
				tmp.Add(newCard);
                int lanes = boardCols;
				int[] arr = new int[lanes];
				for(int i = 0; i < lanes; i++)
				{
					arr[i] = i;
				}
				IEnumerable<int> randomized = CustomList.Randomize(arr);
				
				for(int i = 0; i < lanes; i++)
				{
					arr[i] = randomized.ElementAt(i);
				}
				for(int i = 0; i < lanes; i++)
				{
					if(tmp.Count > 0)
					{
						CardSlot slot = BoardManager.Instance.OpponentSlotsCopy[arr[i]];
						if(!recentlyQueued.Contains(arr[i]) && BoardManager.Instance.GetCardQueuedForSlot(slot) == null)
						{
							BoardManager.Instance.StartCoroutine(TurnManager.Instance.Opponent.QueueCard(tmp.First(), slot));
							recentlyQueued.Add(arr[i]);
							tmp.RemoveAt(0);
							return true;
						}
					}
				}
				return false;
			}
			/// <summary>
			/// Reads the opponent's TurnPlan and NumTurnsTaken by reflection. Insert at a null
			/// entry shifts that null one place right, so the turn grows by one card rather than
			/// losing its null. The result is true on every path.
			/// </summary>
			public static Boolean AddToQueue(Opponent __instance, CardInfo newCard)
			{
				List<List<CardInfo>> Plan = (List<List<CardInfo>>)turnPlan.GetValue(__instance);
				int num = (int)numTurnsTaken.GetValue(__instance);
				
				// The card goes in at the first null entry of the remaining turns.
				if(num < Plan.Count)
				{
					for(int i = num; i < Plan.Count; i++)
					{
						for (int j = 0; j < Plan.ElementAt(i).Count; j++) 
						{
							if(Plan.ElementAt(i).ElementAt(j) == null)
							{
								Plan.ElementAt(i).Insert(j, newCard);
								return true;
							}
						}
					}
				}
				else
				{
					List<CardInfo> tmp = new List<CardInfo>();
					tmp.Add(newCard);
					Plan.Add(tmp);
				}
				// The plan list is changed in place. Setting it back stores the same list.
				turnPlan.SetValue(__instance, Plan);
				return true;
			}
			
			/// <summary>
			/// Moves all of cardQueue into TurnPlan, starting three turns past the turns already
			/// taken. Example: after two turns it starts at plan turn 5.
			/// </summary>
			public static Boolean AddToQueue(ref Opponent __instance)
			{
                List<List<CardInfo>> Plan = (List<List<CardInfo>>)turnPlan.GetValue(__instance);
				int num = (int)numTurnsTaken.GetValue(__instance) + 3;
				
				if(num < Plan.Count)
				{
					for(int j = 0; j < cardQueue.Count; j++)
					{
						for(int i = num; i < Plan.Count; i++)
						{
							if (Plan.ElementAt(i).Count < boardCols) 
							{
								rand.Next(Plan[i].Count, boardCols - 1);
							}
							// Because each insert pushes the null right, the next index finds it
							// again, so consecutive cards land just before it. Example: turn [A,
							// null] with queue [X, Y] becomes [A, X, null] and then [A, X, Y,
							// null], and the method returns.
							for (int k = 0; k < Plan.ElementAt(i).Count; k++) 
							{
								if(Plan.ElementAt(i).ElementAt(k) == null)
								{
									Plan.ElementAt(i).Insert(k, cardQueue.First());
									cardQueue.RemoveAt(0);
									//if queue clears, stop looking
									if(cardQueue.Count == 0)
									{
										return true;
									}
								}
							}
						}
					}
				}
				else
				{
					// No future turn to fill, so the queue is cut into new turns of at most
					// boardCols cards. Example: six cards with four lanes give a turn of four,
					// then a turn of two.
					List<CardInfo> available = new List<CardInfo>();
					while(cardQueue.Count > 0)
					{
						available.Add(cardQueue.First());
						cardQueue.RemoveAt(0);
						//if card queue exceed board size, move over to next row of turnplan
						if(available.Count == boardCols)
						{
							Plan.Add(available);
							available = new List<CardInfo>();
						}
					}
					if(available.Count > 0)
					{
						Plan.Add(available);
						available = new List<CardInfo>();
					}
				}
				turnPlan.SetValue(__instance, Plan);
				return true;
			}
			[HarmonyPatch(typeof(BeesOnHit), "OnTakeDamage")]
			public static Boolean Prefix(BeesOnHit __instance, PlayableCard source)
			{
				if(!source.OpponentCard)
				{
					if(configEnemyOnHit.Value)
					{
						if(configEnemyBee.Value)
						{
							SendToQueue((CardInfo) CardLoader.GetCardByName("Bee").Clone());
						}
						else
						{
							cardQueue.Add((CardInfo) CardLoader.GetCardByName("Bee").Clone());
						}
					}
					return false;
				}
				return true;
			}
			[HarmonyPatch(typeof(DrawVesselOnHit), "OnTakeDamage")]
			public static Boolean Prefix(DrawVesselOnHit __instance, PlayableCard source)
			{
				if(!source.OpponentCard)
				{
					if(configEnemyOnHit.Value)
					{
						if(configEnemyVessel.Value)
						{
							SendToQueue((CardInfo) CardLoader.GetCardByName("Squirrel").Clone());
						}
						else
						{
							cardQueue.Add((CardInfo) CardLoader.GetCardByName("Squirrel").Clone());
						}
					}
					return false;
				}
				return true;
			}
			[HarmonyPatch(typeof(DrawAnt), "OnResolveOnBoard")]
			public static Boolean Prefix(DrawAnt __instance)
			{
				if(TurnManager.Instance.IsPlayerTurn || TurnManager.Instance.IsPlayerMainPhase)
				{
					return true;
				}
				if(configEnemyOnHit.Value)
				{
					if(configEnemyAnt.Value)
					{
						SendToQueue((CardInfo) CardLoader.GetCardByName("Ant").Clone());
					}
					else
					{
						cardQueue.Add((CardInfo) CardLoader.GetCardByName("Ant").Clone());
					}
				}
				return false;
			}
			[HarmonyPatch(typeof(DrawRabbits), "OnResolveOnBoard")]
			public static Boolean Prefix(DrawRabbits __instance)
			{
				if(TurnManager.Instance.IsPlayerTurn || TurnManager.Instance.IsPlayerMainPhase)
				{
					return true;
				}
				if(configEnemyOnHit.Value)
				{
					if(configEnemyRabbit.Value)
					{
						SendToQueue((CardInfo) CardLoader.GetCardByName("Rabbit").Clone());
					}
					else
					{
						cardQueue.Add((CardInfo) CardLoader.GetCardByName("Rabbit").Clone());
					}
				}
				return false;
			}
			[HarmonyPatch(typeof(BoneDigger), "OnTurnEnd")]
			public static Boolean Prefix(BoneDigger __instance)
			{
				if(TurnManager.Instance.IsPlayerTurn || TurnManager.Instance.IsPlayerMainPhase)
				{
					return true;
				}
				return false;
			}
			[HarmonyPatch(typeof(DrawNewHand), "OnResolveOnBoard")]
			public static Boolean Prefix(DrawNewHand __instance)
			{
				if(TurnManager.Instance.IsPlayerTurn || TurnManager.Instance.IsPlayerMainPhase)
				{
					return true;
				}
				int spawns = 4;
				for(int i = 0; i < spawns; i++)
				{
					SendToQueue(CardLoader.GetRandomChoosableCard(rand.Next(), CardTemple.Nature));
				}
				return false;
			}
			[HarmonyPatch(typeof(GemsDraw), "OnOtherCardResolve")]
			public static Boolean Prefix(GemsDraw __instance)
			{
				if(TurnManager.Instance.IsPlayerTurn || TurnManager.Instance.IsPlayerMainPhase)
				{
					return true;
				}
				return false;
			}
			[HarmonyPatch(typeof(PlayableCard), "GetStatIconAttackBuffs")]
			public static int Postfix(int __result, PlayableCard __instance)
			{
				if(TurnManager.Instance.IsPlayerTurn || TurnManager.Instance.IsPlayerMainPhase)
				{
					return __result;
				}
				if(__instance.Info.SpecialStatIcon.Equals(SpecialStatIcon.Corpse))
				{
					int corpses = 0;
					List<CardSlot> oppSlots = BoardManager.Instance.OpponentSlotsCopy;
					for(int i = 0; i < boardCols; i++)
					{
						if(BoardManager.Instance.GetCardQueuedForSlot(oppSlots[i]) != null)
						{
							corpses++;
						}
					}
					return corpses;
				}
				return __result;
			}
			[HarmonyPatch(typeof(Opponent), "SpawnOpponent")]
			public static void Postfix(EncounterData encounterData, ref Opponent __result)
			{
				queueHasEater = false;
				cardQueue.Clear();
                dmgMap.Clear();
                snipersAttacked.Clear();
			}
			[HarmonyPatch(typeof(Opponent), "ClearQueue")]
			public static void Prefix(Opponent __instance)
			{
				pickaxe = false;
				activatingCard = false;
				queueHasEater = false;
				cardQueue.Clear();
				recentlyQueued.Clear();
                dmgMap.Clear();
                snipersAttacked.Clear();
            }
			[HarmonyPatch(typeof(LeshyBossOpponent), "ActivateProspector")]
			public static void Prefix(LeshyBossOpponent __instance)
			{
				pickaxe = true;
			}
			[HarmonyPatch(typeof(ProspectorBossOpponent), "StrikeGoldSequence")]
			public static void Prefix(ProspectorBossOpponent __instance)
			{
				pickaxe = true;
			}
			[HarmonyPatch(typeof(BoardManager), "ResolveCardOnBoard")]
			public static void Postfix(PlayableCard card, CardSlot slot, float tweenLength, Action landOnBoardCallback, Boolean resolveTriggers)
			{
                TriggerReceiver checkPos = new TriggerReceiver();
                Vector3 tmpPos;
                if (card.TryGetComponent(out checkPos))
                {
                    tmpPos = checkPos.transform.position;
                    if (!slotMap.ContainsKey(tmpPos))
                    {
                        slotMap.Add(tmpPos, card.OpponentCard);
                    }
                }
                // Only a GoldNugget keeps pickaxe raised. Any other card lowers it.
                if (card.Info.name != "GoldNugget")
				{
					pickaxe = false;
					// Checked on Info because the HasAbility prefix hides DrawCopyOnDeath on
					// opponent cards.
					if(card.Info.HasAbility(Ability.DrawCopyOnDeath))
					{
						if (cardMap.ContainsKey(card.GetComponentInChildren<DrawCopyOnDeath>().transform.position))
                            cardMap.Remove(card.GetComponentInChildren<DrawCopyOnDeath>().transform.position);
                        CardInfo newCard = (CardInfo)card.Info.Clone();
						newCard.Mods = card.Info.Mods;
						cardMap.Add(card.GetComponentInChildren<DrawCopyOnDeath>().transform.position, newCard);
					}
					else if(card.HasAbility(Ability.DrawCopy))
					{
                        if (cardMap.ContainsKey(card.GetComponentInChildren<DrawCopy>().transform.position))
                            cardMap.Remove(card.GetComponentInChildren<DrawCopy>().transform.position);
                        CardInfo newCard = (CardInfo)card.Info.Clone();
						newCard.Mods = card.Info.Mods;
						cardMap.Add(card.GetComponentInChildren<DrawCopy>().transform.position, newCard);
						}else if(card.HasAbility(Ability.Sentry))
					{
                        if (cardMap.ContainsKey(card.GetComponentInChildren<Sentry>().transform.position))
                            cardMap.Remove(card.GetComponentInChildren<Sentry>().transform.position);
                        CardInfo newCard = (CardInfo)card.Info.Clone();
						newCard.Mods = card.Info.Mods;
						cardMap.Add(card.GetComponentInChildren<Sentry>().transform.position, newCard);
					}
				}
			}
			[HarmonyPatch(typeof(PlayableCard), "OnPlayed")]
			public static void Postfix(ref PlayableCard __instance)
			{
				activatingCard = true;
                TriggerReceiver checkPos = new TriggerReceiver();
                Vector3 tmpPos;
                if (__instance.TryGetComponent(out checkPos))
                {
                    tmpPos = checkPos.transform.position;
                    if (!slotMap.ContainsKey(tmpPos))
                    {
                        slotMap.Add(tmpPos, __instance.OpponentCard);
                    }
                }
                if (__instance.Info.name != "GoldNugget")
				{
					pickaxe = false;
					if(__instance.HasAbility(Ability.DrawCopyOnDeath))
					{
						if (cardMap.ContainsKey(__instance.GetComponentInChildren<DrawCopyOnDeath>().transform.position))
							cardMap.Remove(__instance.GetComponentInChildren<DrawCopyOnDeath>().transform.position);

						cardMap.Add(__instance.GetComponentInChildren<DrawCopyOnDeath>().transform.position, (CardInfo)__instance.Info.Clone());
					}
					else if(__instance.HasAbility(Ability.DrawCopy))
					{
						if (cardMap.ContainsKey(__instance.GetComponentInChildren<DrawCopy>().transform.position))
							cardMap.Remove(__instance.GetComponentInChildren<DrawCopy>().transform.position);

						cardMap.Add(__instance.GetComponentInChildren<DrawCopy>().transform.position, (CardInfo)__instance.Info.Clone());
					}else if(__instance.HasAbility(Ability.Sentry))
					{
						if (cardMap.ContainsKey(__instance.GetComponentInChildren<Sentry>().transform.position))
							cardMap.Remove(__instance.GetComponentInChildren<Sentry>().transform.position);

						cardMap.Add(__instance.GetComponentInChildren<Sentry>().transform.position, (CardInfo)__instance.Info.Clone());
					}
				}
			}
			[HarmonyPatch(typeof(TurnManager), "OnCombatBellRang")] //clears queue effect flags
			public static void Postfix(TurnManager __instance)
			{
				activatingCard = false;
				recentlyQueued.Clear();
				newRespawns.Clear();
                dmgMap.Clear();
                snipersAttacked.Clear();
            }
			[HarmonyPatch(typeof(TurnManager), "DoCombatPhase")]//clean up card queue
			public static void Prefix(Boolean playerIsAttacker, TurnManager __instance)
			{
				pickaxe = false;
				int listCnt = 0;
				int lanes = boardCols;
				int[] arr = new int[lanes];
				CardSlot slot;
				CardInfo card = ScriptableObject.CreateInstance<CardInfo>();
				if(cardQueue.Count > 0)
				{
					// listCnt starts one above the count and takes the count at each placement. A
					// taken lane is skipped; the loop stops once the queue empties, or if it grows
					// while a card is placed.
					listCnt = cardQueue.Count + 1;
					for(int i = 0; i < lanes; i++)
					{
						arr[i] = i;
					}
					IEnumerable<int> randomized = CustomList.Randomize(arr);
						
					for(int i = 0; i < lanes; i++)
					{
						arr[i] = randomized.ElementAt(i);
					}
					// Place untill no lanes are empty and we are not clearing the card queue
					for(int i = 0; i < lanes && cardQueue.Count > 0 && cardQueue.Count < listCnt; i++)
					{	
						card = cardQueue.First();
						slot = BoardManager.Instance.OpponentSlotsCopy[arr[i]];
						if(!recentlyQueued.Contains(arr[i]) && BoardManager.Instance.GetCardQueuedForSlot(slot) == null)
						{
							listCnt = cardQueue.Count;
							BoardManager.Instance.StartCoroutine(TurnManager.Instance.Opponent.QueueCard(card, slot));
							recentlyQueued.Add(arr[i]);
							// cardQueue still holds the placed card at index 0 here, because
							// removal comes after this scan.
							if(queueHasEater && card.HasAbility(Ability.CorpseEater))
							{
								for(int j = 0; j < cardQueue.Count; j++)
								{
									if(cardQueue[j].HasAbility(Ability.CorpseEater))
									{
										queueHasEater = true;
										j = cardQueue.Count;
									}
									else
									{
										queueHasEater = false;
									}
								}
							}
							cardQueue.RemoveAt(0);
						}
					}
				}
			}
			[HarmonyPatch(typeof(FishHookGrab))]
			[HarmonyPatch("PullHook")]
			public static void Prefix(ref FishHookGrab __instance)
			{
				activatingCard = true;
			}
			[HarmonyPatch(typeof(CardDrawPiles), "DrawPhaseSequence")]
			public static Boolean Prefix(ref CardDrawPiles __instance)
			{
				activatingCard = false;
				pickaxe = false;
				return true;
			}
			[HarmonyPatch(typeof(QuadrupleBones), "OnDie")]
			public static Boolean Prefix(QuadrupleBones __instance, bool wasSacrifice, PlayableCard killer)
			{
				if(!TurnManager.Instance.IsPlayerTurn && !TurnManager.Instance.IsPlayerMainPhase && killer != null && killer.OpponentCard)
				{	//apply Quad if enemy card kills
					return true;
				}
				if((TurnManager.Instance.IsPlayerTurn || TurnManager.Instance.IsPlayerMainPhase) && wasSacrifice)
				{	//Apply Quad if player sacrificed during their turn
					return true;
				}
				if((TurnManager.Instance.IsPlayerTurn || TurnManager.Instance.IsPlayerMainPhase))
				{
					if(!wasSacrifice && killer != null && !killer.OpponentCard)
					{	//Dont apply quad if player killed during their turn
						return false;
					}
				}
				return (TurnManager.Instance.IsPlayerTurn || TurnManager.Instance.IsPlayerMainPhase);
			}

            [HarmonyPatch(typeof(Sentry), "RespondsToTrigger")]
			public static Boolean Postfix(bool __result, PlayableCard otherCard, ref Sentry __instance)
			{
				if(configEnemySentry.Value) {
					// A card being played, hooked or brought in by the prospector, or one without
					// a slot, never triggers the sentry.
					if(!activatingCard && !pickaxe && otherCard != null && otherCard.Slot != null)
					{
						CardSlot sentrySlot = new CardSlot();
						// On the opponent's turn the sentry is looked for on the player's side,
						// and on the player's turn on the opponent's side.
						if(!TurnManager.Instance.IsPlayerTurn && !TurnManager.Instance.IsPlayerMainPhase)
						{
							for(int i = 0; i < boardCols; i++)
							{
								if(BoardManager.Instance.PlayerSlotsCopy.ElementAt(i).Card != null && !BoardManager.Instance.PlayerSlotsCopy.ElementAt(i).Card.Dead && BoardManager.Instance.PlayerSlotsCopy.ElementAt(i).Card.HasAbility(Ability.Sentry))
								{
									if(BoardManager.Instance.PlayerSlotsCopy.ElementAt(i).Card.GetComponentInChildren<Sentry>().transform.position == __instance.transform.position)
									{
										sentrySlot = BoardManager.Instance.PlayerSlotsCopy.ElementAt(i);
										sentrySlot.Card = BoardManager.Instance.PlayerSlotsCopy.ElementAt(i).Card;
									}
								}
							}
						}
						else
						{
							for(int i = 0; i < boardCols; i++)
							{
								if(BoardManager.Instance.OpponentSlotsCopy.ElementAt(i).Card != null && !BoardManager.Instance.OpponentSlotsCopy.ElementAt(i).Card.Dead && BoardManager.Instance.OpponentSlotsCopy.ElementAt(i).Card.HasAbility(Ability.Sentry))
								{
									if(BoardManager.Instance.OpponentSlotsCopy.ElementAt(i).Card.GetComponentInChildren<Sentry>().transform.position == __instance.transform.position)
									{
										sentrySlot = BoardManager.Instance.OpponentSlotsCopy.ElementAt(i);
										sentrySlot.Card = BoardManager.Instance.OpponentSlotsCopy.ElementAt(i).Card;
									}
								}
							}
						}
						// If no owner was found, the sentry does not fire.
						if(sentrySlot.Card == null)
						{
							return false;
						}
						// SplitStrike is tested first, so a card that also has TriStrike uses the
						// two diagonal lanes only. Both cards must be alive.
						if(sentrySlot.Card.HasAbility(Ability.SplitStrike))
						{
							if(!sentrySlot.Card.Dead && !otherCard.Dead)
							{
								List<CardSlot> attackSlots = BoardManager.Instance.GetAdjacentSlots(sentrySlot.opposingSlot);
								if(attackSlots.Count > 0 && otherCard.Slot == attackSlots.First())
								{
									// With "Brittle Sentry" on, a brittle sentry attacks and then
									// breaks.
									if (configBrittleSentryValue && sentrySlot.Card.HasAbility(Ability.Brittle))
									{
										BoardManager.Instance.StartCoroutine(CombatPhaseManager.Instance.SlotAttackSlot(sentrySlot, otherCard.Slot, 0.1f));
										BoardManager.Instance.StartCoroutine(sentrySlot.Card.Die(false, null, true));
										sniperAttacking = true;
										return false;
									}
									return true;
								}else if(attackSlots.Count > 1 && otherCard.Slot == attackSlots.ElementAt(1))
								{
									if (configBrittleSentryValue && sentrySlot.Card.HasAbility(Ability.Brittle))
									{
										BoardManager.Instance.StartCoroutine(CombatPhaseManager.Instance.SlotAttackSlot(sentrySlot, otherCard.Slot, 0.1f));
										BoardManager.Instance.StartCoroutine(sentrySlot.Card.Die(false, null, true));
										sniperAttacking = true;
										return false;
									}
									return true;
								}
								return false;
							}
							return false;
						}
						else if(sentrySlot.Card.HasAbility(Ability.TriStrike) || sentrySlot.Card.HasAbility(Ability.CellTriStrike) && ConduitCircuitManager.Instance.SlotIsWithinCircuit(sentrySlot))
						{
							if(!sentrySlot.Card.Dead && !otherCard.Dead)
							{
								if(otherCard.Slot == sentrySlot.opposingSlot)
								{
									if (configBrittleSentryValue && sentrySlot.Card.HasAbility(Ability.Brittle))
									{
										BoardManager.Instance.StartCoroutine(CombatPhaseManager.Instance.SlotAttackSlot(sentrySlot, otherCard.Slot, 0.1f));
										BoardManager.Instance.StartCoroutine(sentrySlot.Card.Die(false, null, true));
										sniperAttacking = true;
										return false;
									}
									return true;
								}
								List<CardSlot> attackSlots = BoardManager.Instance.GetAdjacentSlots(sentrySlot.opposingSlot);
								if(attackSlots.Count > 0 && otherCard.Slot == attackSlots.First())
								{
									if (configBrittleSentryValue && sentrySlot.Card.HasAbility(Ability.Brittle))
									{
										BoardManager.Instance.StartCoroutine(CombatPhaseManager.Instance.SlotAttackSlot(sentrySlot, otherCard.Slot, 0.1f));
										BoardManager.Instance.StartCoroutine(sentrySlot.Card.Die(false, null, true));
										sniperAttacking = true;
										return false;
									}
									return true;
								}else if(attackSlots.Count > 1 && otherCard.Slot == attackSlots.ElementAt(1))
								{
									if (configBrittleSentryValue && sentrySlot.Card.HasAbility(Ability.Brittle))
									{
										BoardManager.Instance.StartCoroutine(CombatPhaseManager.Instance.SlotAttackSlot(sentrySlot, otherCard.Slot, 0.1f));
										BoardManager.Instance.StartCoroutine(sentrySlot.Card.Die(false, null, true));
										sniperAttacking = true;
										return false;
									}
									return true;
								}
								return false;
							}
							return false;
						}
						else if(sentrySlot.Card.HasAbility(Ability.AllStrike))
						{
							return !sentrySlot.Card.Dead && !otherCard.Dead;
						}
						else if(!sentrySlot.Card.Dead && !otherCard.Dead)
						{
							if(otherCard.Slot == sentrySlot.opposingSlot)
							{
								if (configBrittleSentryValue && sentrySlot.Card.HasAbility(Ability.Brittle))
								{
									BoardManager.Instance.StartCoroutine(CombatPhaseManager.Instance.SlotAttackSlot(sentrySlot, otherCard.Slot, 0.1f));
									BoardManager.Instance.StartCoroutine(sentrySlot.Card.Die(false, null, true));
									sniperAttacking = true;
									return false;
								}
								return true;
							}
							return false;
						}
						return false;
					}
					return false;
				}
				return __result;
            }

			[HarmonyPatch(typeof(BoardManager3D), "Initialize")]
			public static Boolean Prefix(BoardManager3D __instance)
			{
				cardQueue.Clear();
				return true;
			}
			[HarmonyPatch(typeof(DrawCopy), "OnResolveOnBoard")]
			public static Boolean Prefix(ref DrawCopy __instance)
			{
				if(TurnManager.Instance.IsPlayerTurn || TurnManager.Instance.IsPlayerMainPhase)
				{
					return true;
				}
				if(configEnemyFecundity.Value)
				{
					CardInfo card = ScriptableObject.CreateInstance<CardInfo>();
					if (cardMap.ContainsKey(__instance.transform.position))
					{
						card = cardMap[__instance.transform.position];
						cardMap.Remove(__instance.transform.position);
						if(configEnemyQueue.Value)
						{
							SendToQueue(card);
						}
						else
						{
							cardQueue.Add(card);
						}
					}
				}
				return false;
			}
			[HarmonyPatch(typeof(DrawRandomCardOnDeath), "OnDie")]
			public static Boolean Prefix(DrawRandomCardOnDeath __instance, IEnumerator __result, bool wasSacrifice, PlayableCard killer)
			{
				if(!slotMap.ContainsKey(__instance.transform.position) || slotMap[__instance.transform.position])
				{
					if(configEnemyRandom.Value)
					{
						CardInfo card = CardLoader.GetRandomChoosableCard(rand.Next(), CardTemple.Nature);
						if(configEnemyQueue.Value)
						{
							SendToQueue(card);
						}
						else
						{
							cardQueue.Add(card);
						}
					}
					return false;
				}
				return true;
			}
			[HarmonyPatch(typeof(CellDrawRandomCardOnDeath), "RespondsToDie")]
			public static Boolean Postfix(bool wasSacrifice, PlayableCard killer, ref Boolean __result, ref CellDrawRandomCardOnDeath __instance)
			{
				if(__result)
				{
					if(!slotMap.ContainsKey(__instance.transform.position) || slotMap[__instance.transform.position])
					{
						if(configEnemyRandom.Value)
						{
							CardInfo card = CardLoader.GetRandomChoosableCard(rand.Next(), CardTemple.Nature);
							if(configEnemyQueue.Value)
							{
								SendToQueue(card);
							}
							else
							{
								cardQueue.Add(card);
							}
						}
						return false;
					}
					return true;
				}
				return false;
			}
			[HarmonyPatch(typeof(DrawCopyOnDeath), "OnDie")]
			public static Boolean Prefix(ref DrawCopyOnDeath __instance, IEnumerator __result, bool wasSacrifice, PlayableCard killer)
			{
				if(!slotMap.ContainsKey(__instance.transform.position) || slotMap[__instance.transform.position])
				{
					if(configEnemyUndying.Value)
					{
						CardInfo card = ScriptableObject.CreateInstance<CardInfo>();
						if (cardMap.ContainsKey(__instance.transform.position))
						{
							card = cardMap[__instance.transform.position];
							cardMap.Remove(__instance.transform.position);
							if(configEnemyQueue.Value)
							{
								SendToQueue(card);
							}
							else
							{
								cardQueue.Add(card);
							}
						}
					}
					return false;
				}
				return true;
			}
			/// <summary>
			/// AccessTools.Property finds these properties whatever their visibility; both
			/// AddToQueue overloads read and write the opponent's plan through them.
			/// </summary>
			public static PropertyInfo turnPlan = AccessTools.Property(typeof(Opponent), "TurnPlan");
			public static PropertyInfo numTurnsTaken = AccessTools.Property(typeof(Opponent), "NumTurnsTaken");
			public static PropertyInfo allSlots = AccessTools.Property(typeof(BoardManager), "allSlots");
		}
	}	
}
