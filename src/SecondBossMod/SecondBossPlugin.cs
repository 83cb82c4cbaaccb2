/*
 * Registers a second boss: a recolored, larger clone of the first forest boss, plus a glowing orb
 * minion cloned from a flying creature. SecondBossPlugin.Awake applies Harmony patches and adds
 * display-name translations. RegisterInScene builds both prefabs once per scene and inserts them
 * into ZNetScene's list and name lookup so GetPrefab can find them. SpiritLoc provides message
 * texts by key, depending on the selected game language.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace SecondBossMod
{
	public static class SpiritLoc
	{
		/// <summary>
		/// Falls back to English when no Localization instance exists. A Russian or Ukrainian key
		/// with no match drops through to the English checks, and an unknown key is returned
		/// unchanged.
		/// </summary>
		public static string Get(string key)
		{
			string selectedLanguage = Localization.instance != null ? Localization.instance.GetSelectedLanguage() : "English";
			if (selectedLanguage == "Russian")
			{
				if (key == "boss_name") return "Дух Эйктюра";
				if (key == "orb_name") return "Электрическая сфера";
				if (key == "need_item") return "Нужен Твёрдый рог для призыва Духа Эйктюра!";
				if (key == "summoned") return "Дух Эйктюра пробудился в грозовом дожде!";
			}
			else if (selectedLanguage == "Ukrainian")
			{
				if (key == "boss_name") return "Дух Ейктюра";
				if (key == "orb_name") return "Електрична сфера";
				if (key == "need_item") return "Потрібен Твердий ріг для призову Духа Ейктюра!";
				if (key == "summoned") return "Дух Ейктюра пробудився у грозовій зливі!";
			}
			if (key == "boss_name") return "Spirit of Eikthyr";
			if (key == "orb_name") return "Lightning Orb";
			if (key == "need_item") return "Requires a Hard Antler to summon the Spirit of Eikthyr!";
			if (key == "summoned") return "Spirit of Eikthyr awakens in a thunderstorm!";
			return key;
		}
	}

	[BepInPlugin("com.custom.second.boss", "SecondBossMod", "1.0.0")]
	public class SecondBossPlugin : BaseUnityPlugin
	{
		/// <summary>
		/// Shared flags with the same names as the other boss plugin's. They are declared here but
		/// not read in this class.
		/// </summary>
		public static bool IsProxyLoot = false;
		public static float BlockVanillaDropsUntil = 0f;
		private static ZNetScene _registeredScene = null;

		public void Awake()
		{
			new Harmony("com.custom.second.boss").PatchAll();
			CustomLocalization localization = LocalizationManager.Instance.GetLocalization();
			// AddTranslation takes the language by ref, so the names sit in an array whose
			// elements can be passed that way.
			string[] keys = new[] { "Russian", "Ukrainian", "English" };

			// Keys match the $-prefixed names that the prefab builders assign to Humanoid.m_name.
			localization.AddTranslation(ref keys[0], new Dictionary<string, string>
			{
				{ "boss_spiriteikthyr_name", "Дух Эйктюра" },
				{ "minion_lightning_orb", "Электрическая сфера" }
			});

			localization.AddTranslation(ref keys[1], new Dictionary<string, string>
			{
				{ "boss_spiriteikthyr_name", "Дух Ейктюра" },
				{ "minion_lightning_orb", "Електрична сфера" }
			});

			localization.AddTranslation(ref keys[2], new Dictionary<string, string>
			{
				{ "boss_spiriteikthyr_name", "Spirit of Eikthyr" },
				{ "minion_lightning_orb", "Lightning Orb" }
			});
		}

		public static void RegisterInScene(ZNetScene scene)
		{
			// _registeredScene is set only after both builders finish. If one throws, the error is
			// logged and the next scene Awake tries again; each builder returns early when its
			// prefab already exists.
			if (_registeredScene == scene || scene == null) return;
			try
			{
				CreateLightningOrb(scene, "Minion_LightningOrb");
				CreateSpiritEikthyr(scene, "Boss_SpiritEikthyr");
				_registeredScene = scene;
				Debug.Log("[SecondBoss] v1.0.0 Дух Эйктюра и Электрические сферы зарегистрированы!");
			}
			catch (System.Exception ex)
			{
				Debug.LogError($"[SecondBoss] {ex}");
			}
		}

		private static void AddToZNetScene(ZNetScene scene, GameObject go)
		{
			// Besides the public prefab list, the private name-hash dictionary is written by
			// reflection, because GetPrefab looks prefabs up by the stable hash of the name.
			if (!scene.m_prefabs.Contains(go)) scene.m_prefabs.Add(go);
			Dictionary<int, GameObject> dictionary = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs").GetValue(scene) as Dictionary<int, GameObject>;
			if (dictionary != null) dictionary[StringExtensionMethods.GetStableHashCode(go.name)] = go;
		}

		private static void CreateLightningOrb(ZNetScene scene, string newName)
		{
			if (scene.GetPrefab(newName) != null) return;

			// Uses Wraith as the source when the scene has it, otherwise Deathsquito; a failed
			// clone aborts silently.
			string sourceName = (scene.GetPrefab("Wraith") != null) ? "Wraith" : "Deathsquito";
			GameObject go = PrefabManager.Instance.CreateClonedPrefab(newName, sourceName);
			if (go == null) return;

			Humanoid humanoid = go.GetComponent(typeof(Humanoid)) as Humanoid;
			if (humanoid != null)
			{
				humanoid.m_name = "$minion_lightning_orb";
				humanoid.m_health = 220f;
				humanoid.m_faction = Character.Faction.Boss;
				// Empty item arrays leave the orb with no weapons or default attacks from the
				// source creature.
				humanoid.m_defaultItems = new GameObject[0];
				humanoid.m_randomWeapon = new GameObject[0];
				humanoid.m_tolerateFire = true;
				humanoid.m_tolerateWater = true;
			}

			Component[] renderers = go.GetComponentsInChildren(typeof(Renderer), true);
			for (int i = 0; i != renderers.Length; i++)
			{
				Renderer renderer = renderers[i] as Renderer;
				// Hides the source creature's meshes but keeps particle renderers, so its effects
				// remain while the sphere below becomes the visible body.
				if (renderer != null && !(renderer is ParticleSystemRenderer)) renderer.enabled = false;
			}

			GameObject sphere = GameObject.CreatePrimitive(PrimitiveType.Sphere);
			sphere.name = "VisualLightningOrb";
			sphere.transform.SetParent(go.transform, false);
			sphere.transform.localPosition = new Vector3(0f, 1.8f, 0f);
			sphere.transform.localScale = new Vector3(0.95f, 0.95f, 0.95f);

			Collider collider = sphere.GetComponent(typeof(Collider)) as Collider;
			// The primitive's collider is removed so the visual sphere does not add a second
			// physics body to the creature.
			if (collider != null) Destroy(collider);

			MeshRenderer sphereRenderer = sphere.GetComponent(typeof(MeshRenderer)) as MeshRenderer;
			// If neither particle shader is found, the sphere keeps its default material.
			Shader shader = Shader.Find("Particles/Standard Unlit2") ?? Shader.Find("Legacy Shaders/Particles/Additive");
			if (sphereRenderer != null && shader != null)
			{
				Material material = new Material(shader);
				material.color = new Color(0.25f, 0.75f, 1f, 0.95f);
				sphereRenderer.material = material;
			}

			Light light = sphere.AddComponent(typeof(Light)) as Light;
			light.type = LightType.Point;
			light.range = 10f;
			light.intensity = 4.5f;
			light.color = new Color(0.2f, 0.7f, 1f, 1f);

			CharacterDrop drop = go.GetComponent(typeof(CharacterDrop)) as CharacterDrop;
			// Drops are cleared so the orb leaves no loot.
			if (drop != null) drop.m_drops.Clear();

			go.AddComponent(typeof(LightningOrbController));
			AddToZNetScene(scene, go);
		}

		private static void CreateSpiritEikthyr(ZNetScene scene, string newName)
		{
			if (scene.GetPrefab(newName) != null) return;

			GameObject go = PrefabManager.Instance.CreateClonedPrefab(newName, "Eikthyr");
			if (go == null) return;
			// Scaling the root enlarges the whole clone by 20%.
			go.transform.localScale *= 1.2f;

			Humanoid humanoid = go.GetComponent(typeof(Humanoid)) as Humanoid;
			if (humanoid != null)
			{
				humanoid.m_name = "$boss_spiriteikthyr_name";
				humanoid.m_boss = true;
				humanoid.m_bossEvent = "boss_eikthyr";
				humanoid.m_health = 1100f;
				humanoid.m_faction = Character.Faction.Boss;
				humanoid.m_tolerateWater = true;
				humanoid.m_tolerateFire = true;
				humanoid.m_staggerWhenBlocked = false;
				// Empty global key so defeating this boss sets no world progress key.
				humanoid.m_defeatSetGlobalKey = "";

				List<GameObject> list = new List<GameObject>();
				if (humanoid.m_defaultItems != null)
				{
					for (int i = 0; i != humanoid.m_defaultItems.Length; i++)
					{
						// Keeps only default items whose name contains "stomp". If none match, the
						// original attack set is left in place rather than emptied.
						if (humanoid.m_defaultItems[i] != null && humanoid.m_defaultItems[i].name.ToLower().Contains("stomp")) list.Add(humanoid.m_defaultItems[i]);
					}
				}
				if (list.Count > 0) humanoid.m_defaultItems = list.ToArray();
			}

			MonsterAI ai = go.GetComponent(typeof(MonsterAI)) as MonsterAI;
			if (ai != null)
			{
				// Empty messages suppress the stock death and alert texts for this clone.
				ai.m_deathMessage = "";
				ai.m_alertedMessage = "";
			}

			Material material = null;
			GameObject prefab = scene.GetPrefab("Wraith");
			if (prefab != null)
			{
				Renderer renderer = prefab.GetComponentInChildren(typeof(Renderer), true) as Renderer;
				// Copies the wraith material so edits below never touch the wraith's shared asset;
				// with no wraith, only colors are changed.
				if (renderer != null && renderer.sharedMaterial != null) material = new Material(renderer.sharedMaterial);
			}

			Component[] renderers = go.GetComponentsInChildren(typeof(Renderer), true);
			for (int j = 0; j != renderers.Length; j++)
			{
				Renderer renderer = renderers[j] as Renderer;
				if (renderer == null || renderer is ParticleSystemRenderer) continue;

				// The materials getter returns an array of per-renderer instances, so edits take
				// effect only through the assignment back after the loop.
				Material[] materials = renderer.materials;
				for (int k = 0; k != materials.Length; k++)
				{
					// The original texture is read before the material is replaced, then restored
					// so the body keeps its surface detail under the new shader.
					Texture mainTexture = materials[k].mainTexture;
					if (material != null) materials[k] = new Material(material);
					if (mainTexture != null) materials[k].mainTexture = mainTexture;

					Color color = new Color(0.22f, 0.78f, 1f, 0.55f);
					if (materials[k].HasProperty("_Color")) materials[k].SetColor("_Color", color);
					if (materials[k].HasProperty("_TintColor")) materials[k].SetColor("_TintColor", color);
					if (materials[k].HasProperty("_EmissionColor"))
					{
						materials[k].EnableKeyword("_EMISSION");
						// Emission is enabled by keyword first, otherwise the emission color has
						// no effect; the 1.25 multiplier pushes it above normal brightness.
						materials[k].SetColor("_EmissionColor", new Color(0.15f, 0.68f, 1f, 1f) * 1.25f);
					}
				}
				renderer.materials = materials;
			}

			ParticleSystem[] particles = go.GetComponentsInChildren<ParticleSystem>(true);
			Transform[] bones = go.GetComponentsInChildren<Transform>(true);
			GameObject sparkTemplate = null;

			if (particles != null)
			{
				for (int l = 0; l != particles.Length; l++)
				{
					// Takes the first child particle system whose name contains "sparc" as a
					// template for extra sparks.
					if (particles[l] != null && particles[l].gameObject.name.ToLower().Contains("sparc"))
					{
						sparkTemplate = particles[l].gameObject;
						break;
					}
				}
			}

			// Requires more than four transforms so the index formula spreads clones across varied
			// bones.
			if (sparkTemplate != null && bones != null && bones.Length > 4)
			{
				for (int m = 0; m != 12; m++)
				{
					// Picks every second transform starting at index 3, wrapping around. With 10
					// transforms the indices are 3, 5, 7, 9, 1, 3, …, so some bones receive
					// several clones; the root is skipped.
					Transform transform = bones[(m * 2 + 3) % bones.Length];
					if (transform != null && transform != go.transform)
					{
						GameObject spark = Instantiate(sparkTemplate, transform);
						spark.transform.localPosition = Vector3.zero;
						spark.transform.localScale *= 1.3f;

						ParticleSystem ps = spark.GetComponent<ParticleSystem>();
						if (ps != null)
						{
							ParticleSystem.EmissionModule emission = ps.emission;
							// Each clone is 1.3x larger and emits at double the rate of the
							// template.
							emission.rateOverTimeMultiplier *= 2f;
						}
					}
				}
			}

			Light light = go.AddComponent(typeof(Light)) as Light;
			light.type = LightType.Point;
			light.range = 16f;
			light.intensity = 5.5f;
			light.color = new Color(0.2f, 0.78f, 1f, 1f);

			Character character = go.GetComponent(typeof(Character)) as Character;
			// An empty EffectList removes the stock death effects, and cleared drops remove its
			// loot.
			if (character != null) character.m_deathEffects = new EffectList();

			CharacterDrop drop = go.GetComponent(typeof(CharacterDrop)) as CharacterDrop;
			if (drop != null) drop.m_drops.Clear();

			go.AddComponent(typeof(SpiritEikthyrController));
			AddToZNetScene(scene, go);
		}
	}
}
