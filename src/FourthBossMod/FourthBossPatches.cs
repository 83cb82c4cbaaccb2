/*
 * Adds an altar-triggered boss summon and Harmony patches that reshape drops, damage and messages
 * around it. Offering the special item at the dragon altar does not start the stock summon. It
 * schedules a DelayedBossRitual object that plays music and pulsing effects, then spawns the
 * anchor boss prefab after a delay. The other patches read shared static state on
 * FourthBossPlugin: IsProxyLoot, BlockVanillaDropsUntil and ForceBossNight. While those are set,
 * they hide stock dragon loot, ragdolls and death texts, and they change damage dealt by or to the
 * modded creatures.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace FourthBossMod
{
	/// <summary>
	/// Self-destroying scene object that counts down from its creation, emits a visual pulse about
	/// once per second, then spawns BossPrefabName at its own position and removes itself.
	/// </summary>
	public class DelayedBossRitual : MonoBehaviour
	{
		/// <summary>
		/// Level applied to the spawned Character; Schedule overwrites it.
		/// </summary>
		public int BossLevel = 1;

		/// <summary>
		/// Seconds from the first Update until the spawn; compared against _timer.
		/// </summary>
		public float Delay = 6f;

		/// <summary>
		/// Accumulated time since the ritual started; spawn happens once it reaches Delay.
		/// </summary>
		private float _timer = 0f;
		/// <summary>
		/// Separate accumulator so the pulse effect repeats every second independently of the spawn
		/// countdown.
		/// </summary>
		private float _fxTimer = 0f;

		public string BossPrefabName;
		/// <summary>
		/// Set before spawning so later Update calls return at once during the frame before Destroy
		/// takes effect, preventing a second boss.
		/// </summary>
		private bool _done = false;

		/// <summary>
		/// Fields are assigned right after AddComponent. Unity runs Start and Update only from the
		/// next frame, so they already hold the scheduled values when the ritual begins.
		/// </summary>
		public static void Schedule(string prefabName, Vector3 pos, int level, float delay)
		{
			GameObject go = new GameObject("BossRitual_" + prefabName);
			go.transform.position = pos;

			DelayedBossRitual ritual = go.AddComponent(typeof(DelayedBossRitual)) as DelayedBossRitual;
			ritual.BossPrefabName = prefabName;
			ritual.BossLevel = level;
			ritual.Delay = delay;
		}

		private void Start()
		{
			if (MusicMan.instance != null)
			{
				MusicMan.instance.TriggerMusic("boss_dragon");
			}
			// Opening pulse is a little larger (2.5) than the repeating ones (2.2).
			SpawnRitualPulse(2.5f);
			// Tries the spawn sound first and falls back to the thunder prefab; with no scene or
			// neither prefab, no sound plays.
			GameObject sfx = ZNetScene.instance != null ? (ZNetScene.instance.GetPrefab("sfx_spawn") ?? ZNetScene.instance.GetPrefab("sfx_thunder")) : null;

			if (sfx != null)
			{
				Instantiate(sfx, transform.position, Quaternion.identity);
			}
		}

		private void SpawnRitualPulse(float scaleMult)
		{
			if (ZNetScene.instance == null)
			{
				return;
			}
			// Fallback chain: if the small spawn effect prefab is missing, a potion effect is used
			// instead; if both are missing, nothing is shown.
			GameObject fx = ZNetScene.instance.GetPrefab("vfx_spawn_small") ?? ZNetScene.instance.GetPrefab("vfx_Potion_health_medium");

			if (fx != null)
			{
				GameObject pulse = Instantiate(fx, transform.position + Vector3.up * 0.6f, Quaternion.identity);
				// Scales the instance, not the prefab, so the shared prefab stays unchanged.
				pulse.transform.localScale *= scaleMult;
			}
		}

		private void Update()
		{
			if (_done)
			{
				return;
			}
			_timer += Time.deltaTime;
			_fxTimer += Time.deltaTime;
			if (_fxTimer >= 1f)
			{
				// Reset to zero rather than subtracting 1, so any overshoot is dropped. With Delay
				// 6 this gives about six pulses before the spawn.
				_fxTimer = 0f;
				SpawnRitualPulse(2.2f);
			}
			if (_timer >= Delay)
			{
				_done = true;
				if (ZNetScene.instance != null)
				{
					// Final burst effect, scaled 2.8x, marks the moment of spawning.
					GameObject stomp = ZNetScene.instance.GetPrefab("vfx_gdking_stomp") ?? ZNetScene.instance.GetPrefab("vfx_spawn_small");
					if (stomp != null)
					{
						GameObject blast = Instantiate(stomp, transform.position + Vector3.up * 0.5f, Quaternion.identity);
						blast.transform.localScale *= 2.8f;
					}
					// A missing prefab name or absent scene skips the spawn, but the ritual object
					// is still destroyed below.
					GameObject prefab = ZNetScene.instance.GetPrefab(BossPrefabName);
					if (prefab != null)
					{
						GameObject boss = Instantiate(prefab, transform.position, Quaternion.identity);
						Character character = boss.GetComponent(typeof(Character)) as Character;
						if (character != null)
						{
							// SetLevel is applied only when the spawned object carries a Character
							// component.
							character.SetLevel(BossLevel);
						}
					}
				}
				Destroy(gameObject);
			}
		}
	}

	[HarmonyPatch]
	public static class FourthBossPatches
	{
		/// <summary>
		/// While ForceBossNight is set, the original method is skipped and every caller receives a
		/// day fraction of 0.
		/// </summary>
		[HarmonyPatch(typeof(EnvMan), "GetDayFraction")]
		[HarmonyPrefix]
		public static bool ForceNightFraction(ref float __result)
		{
			if (FourthBossPlugin.ForceBossNight)
			{
				__result = 0f;
				return false;
			}
			return true;
		}

		[HarmonyPostfix]
		[HarmonyPatch(typeof(ZNetScene), "Awake")]
		public static void OnSceneAwake(ZNetScene __instance)
		{
			// Registers the plugin's prefabs each time a ZNetScene wakes; RegisterInScene decides
			// whether any work is needed.
			FourthBossPlugin.RegisterInScene(__instance);
		}

		[HarmonyPatch(typeof(Character), "Damage")]
		[HarmonyPrefix]
		public static bool ModifyBroodDamage(Character __instance, HitData hit)
		{
			if (__instance == null)
			{
				return true;
			}
			// Damage aimed at a creature with ModerBroodController is zeroed and the original
			// Damage call is skipped, unless IsProxyLoot is set.
			ModerBroodController moderBroodController = __instance.GetComponent(typeof(ModerBroodController)) as ModerBroodController;
			if (moderBroodController != null && !FourthBossPlugin.IsProxyLoot)
			{
				hit?.m_damage.Modify(0f);
				return false;
			}
			if (hit != null && hit.GetAttacker() != null)
			{
				ModerOffspringTag moderOffspringTag = hit.GetAttacker().GetComponent(typeof(ModerOffspringTag)) as ModerOffspringTag;
				
				if (moderOffspringTag != null)
				{
					// Hits whose attacker carries ModerOffspringTag keep only 40% of every damage
					// type.
					hit.m_damage.Modify(0.4f);
				}
				else
				{
					PlagueWyrmController plagueWyrmController = hit.GetAttacker().GetComponent(typeof(PlagueWyrmController)) as PlagueWyrmController;
					
					if (plagueWyrmController != null && hit.m_damage.m_frost > 0f)
					{
						// Frost from a PlagueWyrmController attacker adds 65% of its value as
						// poison, then frost is set to a flat 30. Example: frost 100 becomes
						// poison +65 and frost 30.
						hit.m_damage.m_poison += hit.m_damage.m_frost * 0.65f;
						hit.m_damage.m_frost = 30f;
					}
				}
			}
			return true;
		}

		[HarmonyPatch(typeof(Character), "OnDeath")]
		[HarmonyPrefix]
		public static void OnOffspringDeath(Character __instance)
		{
			if (__instance == null)
			{
				return;
			}
			ModerOffspringTag moderOffspringTag = __instance.GetComponent(typeof(ModerOffspringTag)) as ModerOffspringTag;
			PlagueWyrmController plagueWyrmController = __instance.GetComponent(typeof(PlagueWyrmController)) as PlagueWyrmController;
			
			// Only the offspring and the wyrm get the extra burst; other deaths pass through
			// untouched because this prefix returns void.
			if (moderOffspringTag != null || plagueWyrmController != null)
			{
				GameObject fx = ZNetScene.instance.GetPrefab("vfx_ice_hit") ?? ZNetScene.instance.GetPrefab("vfx_gdking_stomp");
				if (fx != null)
				{
					GameObject burst = UnityEngine.Object.Instantiate(fx, __instance.transform.position + Vector3.up * 1f, Quaternion.identity);
					burst.transform.localScale *= 2f;
				}
			}
		}

		[HarmonyPatch(typeof(Ragdoll), "Awake")]
		[HarmonyPostfix]
		public static void CleanOffspringRagdoll(Ragdoll __instance)
		{
			if (__instance != null)
			{
				// During proxy loot or the block window, every ragdoll is hidden, not only
				// offspring ones. It is made invisible at once and destroyed 0.05 s later.
				if (FourthBossPlugin.IsProxyLoot || FourthBossPlugin.BlockVanillaDropsUntil > Time.time)
				{
					Component[] renderers = __instance.GetComponentsInChildren(typeof(Renderer), true);
					for (int i = 0; i != renderers.Length; i++)
					{
						Renderer renderer = renderers[i] as Renderer;
						if (renderer != null)
						{
							renderer.enabled = false;
						}
					}
					UnityEngine.Object.Destroy(__instance.gameObject, 0.05f);
				}
			}
		}

		[HarmonyPrefix]
		[HarmonyPatch(typeof(MessageHud), "ShowMessage")]
		public static bool BlockProxyDeathText(ref string text)
		{
			if (text == null)
			{
				return true;
			}
			// Inside the block window, messages naming the stock dragon boss are dropped entirely
			// by returning false.
			if (FourthBossPlugin.BlockVanillaDropsUntil > Time.time)
			{
				if (text.Contains("dragon") || text.Contains("Моудер"))
				{
					return false;
				}
				if (text.Contains("Moder"))
				{
					return false;
				}
			}
			// Outside that drop, summon-style announcements are rewritten through the ref
			// parameter to the mod's own summoned text and are then shown.
			if (text.Contains("Boss_ModerBrood") || text.Contains("разгневана") || text.Contains("розгнівана") || text.Contains("angry") || text.Contains("Моудер злится"))
			{
				text = BroodLoc.Get("summoned");
			}
			return true;
		}

		[HarmonyPatch(typeof(ItemDrop), "Start")]
		[HarmonyPostfix]
		public static void BlockProxyItems(ItemDrop __instance)
		{
			if (__instance != null)
			{
				string name = __instance.gameObject.name;
				string dropName = (__instance.m_itemData != null && __instance.m_itemData.m_dropPrefab != null) ? __instance.m_itemData.m_dropPrefab.name : "";
				// Matches by object name or by the item's drop prefab name, since spawned
				// instances may carry a suffix on their object name.
				if (name.Contains("DragonTear") || name.Contains("TrophyDragonQueen") || dropName == "DragonTear" || dropName == "TrophyDragonQueen")
				{
					if (FourthBossPlugin.IsProxyLoot || FourthBossPlugin.BlockVanillaDropsUntil > Time.time)
					{
						__instance.gameObject.SetActive(false);
						if (ZNetScene.instance != null)
						{
							ZNetScene.instance.Destroy(__instance.gameObject);
							return;
						}
						UnityEngine.Object.Destroy(__instance.gameObject);
					}
				}
			}
		}

		[HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
		[HarmonyPrefix]
		public static bool BlockProxyGenDrop(ref List<KeyValuePair<GameObject, int>> __result)
		{
			if (FourthBossPlugin.IsProxyLoot || FourthBossPlugin.BlockVanillaDropsUntil > Time.time)
			{
				// An empty list replaces the generated drops, so anything dropping afterwards gets
				// nothing from this creature.
				__result = new List<KeyValuePair<GameObject, int>>();
				return false;
			}
			return true;
		}

		[HarmonyPatch(typeof(CharacterDrop), "DropItems")]
		[HarmonyPrefix]
		public static bool BlockProxyDropItems()
		{
			// Unlike the other loot patches, this one checks only IsProxyLoot and ignores the
			// BlockVanillaDropsUntil window.
			return !FourthBossPlugin.IsProxyLoot;
		}

		[HarmonyPatch(typeof(OfferingBowl), "UseItem")]
		[HarmonyPrefix]
		public static bool AltarSummon(OfferingBowl __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
		{
			// Bowls without a boss prefab, and any bowl or item other than the dragon altar with
			// the tear, fall through to the stock UseItem.
			if (__instance.m_bossPrefab == null)
			{
				return true;
			}

			if (__instance.m_bossPrefab.name != "Dragon" || item == null || item.m_dropPrefab == null || item.m_dropPrefab.name != "DragonTear") return true;
			// Zero matching items in the inventory: the user is told, and the call reports handled
			// so the stock summon does not run.
			if (1 > user.GetInventory().CountItems(item.m_shared.m_name, -1, true))
			{
				user.Message(MessageHud.MessageType.Center, BroodLoc.Get("need_item"), 0, null);
				__result = true;
				return false;
			}
			GameObject prefab = ZNetScene.instance.GetPrefab("Boss_ModerBroodAnchor");
			if (prefab != null)
			{
				// When the external guard refuses, the item is kept and the call still reports
				// handled.
				if (!AdditionalBossesMod.BossSummonGuard.CanSummon())
				{
					__result = true;
					return false;
				}
				user.GetInventory().RemoveItem(item.m_shared.m_name, 1, -1, true);
				// Horizontal direction from the altar toward the user. If the user stands within
				// about 0.32 units of the altar center, a fixed forward direction is used instead.
				Vector3 toward = user.transform.position - __instance.transform.position;
				toward.y = 0f;
				if (toward.sqrMagnitude < 0.1f)
				{
					toward = Vector3.forward;
				}
				// Spawn point is 14 units out along that direction, lifted to 1 unit above ground
				// height when the zone system is available.
				Vector3 spawnPos = __instance.transform.position + toward.normalized * 14f;
				float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(spawnPos) : spawnPos.y;
				spawnPos.y = ground + 1f;
				// Random.Range with int bounds excludes the upper bound, so the boss level is 1, 2
				// or 3.
				DelayedBossRitual.Schedule(prefab.name, spawnPos, UnityEngine.Random.Range(1, 4), 6f);
				user.Message(MessageHud.MessageType.Center, BroodLoc.Get("summoned"), 0, null);
				__result = true;
				return false;
			}
			return true;
		}
	}
}
