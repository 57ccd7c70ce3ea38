/*
 * Grants Halloween cosmetic items when a campfire is lit near the local player during the season.
 * A Harmony postfix on the campfire's light RPC calls TrickOrTreat. TrickOrTreat checks the
 * season, the player's distance and a nearby owned cat, and ignores positions already rewarded in
 * the scene. It then has Earn set up to two bits in a ten-bit ownership mask. The mask is loaded
 * lazily from a text file in the BepInEx config folder, saved through a temporary file, and
 * published as a Photon player property that PeerHas reads for other players.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PeakCats;

/// <summary>
/// Only calls where updateSegment is true lead to a treat check.
/// </summary>
[HarmonyPatch(typeof(Campfire), "Light_Rpc")]
internal static class Patch_CampfireTreat
{
	[HarmonyPostfix]
	private static void Postfix(Campfire __instance, bool updateSegment)
	{
		// Exceptions are logged here so they don't propagate out of the game's RPC handler.
		try
		{
			if (updateSegment && __instance != null)
			{
				CatHalloween.TrickOrTreat(__instance.transform.position, "the campfire");
			}
		}
		catch (Exception ex)
		{
			Plugin.Log.LogError("Halloween campfire hook: " + ex);
		}
	}
}

internal static class CatHalloween
{
	public const string PropSpooky = "PeakCatsSpooky";

	/// <summary>
	/// Item ids 31 to 40 map to bits 0 to 9 of the mask.
	/// </summary>
	public const int FirstId = 31;

	public const int Count = 10;

	public const int HexType = 14;

	/// <summary>
	/// Earn hands out items in this sequence, so from an empty mask the first two are 33 and 31.
	/// </summary>
	private static readonly int[] Order = { 33, 31, 35, 32, 38, 34, 39, 37, 36, 40 };

	/// <summary>
	/// -1 means not loaded yet; after Load it stays between 0 and 0x3FF.
	/// </summary>
	private static int s_mask = -1;

	/// <summary>
	/// Set when reading throws, so Write never replaces a file it couldn't read.
	/// </summary>
	private static bool s_readFailed = false;

	private static readonly HashSet<int> s_treated = new HashSet<int>();

	private static string s_scene;

	private static string FilePath => Path.Combine(Paths.ConfigPath, "com.solrabex.peakcats.halloween.txt");

	/// <summary>
	/// "On" or "Off" forces the answer. Any other value, or a missing config entry, uses the local
	/// clock: true for all of month 10 and days 1 to 7 of month 11.
	/// </summary>
	public static bool Season
	{
		get
		{
			string mode = Plugin.Halloween != null ? Plugin.Halloween.Value : "Auto";
			if (mode == "On")
			{
				return true;
			}
			if (mode == "Off")
			{
				return false;
			}
			DateTime now = DateTime.Now;
			if (now.Month != 10)
			{
				if (now.Month == 11)
				{
					return now.Day <= 7;
				}
				return false;
			}
			return true;
		}
	}

	public static int Mask
	{
		get
		{
			Load();
			return s_mask;
		}
	}

	/// <summary>
	/// Subtraction binds before the shift, so id 33 gives 1 &lt;&lt; 2 = 4. Out-of-range ids give
	/// 0, and Has then returns false.
	/// </summary>
	private static int Bit(int id)
	{
		if (id < FirstId || id >= FirstId + Count)
		{
			return 0;
		}
		return 1 << id - FirstId;
	}

	public static bool Has(int id)
	{
		return (Mask & Bit(id)) != 0;
	}

	public static int Owned
	{
		get
		{
			int owned = 0;
			int mask = Mask;
			for (int i = 0; i < Count; i++)
			{
				if ((mask & (1 << i)) != 0)
				{
					owned++;
				}
			}
			return owned;
		}
	}

	/// <summary>
	/// A remote player counts only if they published an int under PropSpooky.
	/// </summary>
	public static bool PeerHas(Photon.Realtime.Player p, int id)
	{
		if (p == null)
		{
			return false;
		}
		if (p.IsLocal)
		{
			return Has(id);
		}
		if (p.CustomProperties != null && p.CustomProperties.TryGetValue(PropSpooky, out var value) && value is int bits)
		{
			return (bits & Bit(id)) != 0;
		}
		return false;
	}

	public static void Publish()
	{
		if (PhotonNetwork.InRoom && PhotonNetwork.LocalPlayer != null)
		{
			PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable { { PropSpooky, Mask } });
		}
	}

	/// <summary>
	/// Sets bits for up to n unowned ids in Order and collects their names. From mask 0, Earn(2)
	/// sets ids 33 and 31, leaving the mask at 5. It saves and publishes only when something was
	/// earned.
	/// </summary>
	private static List<string> Earn(int n)
	{
		Load();
		List<string> earned = new List<string>();
		foreach (int id in Order)
		{
			if (earned.Count >= n)
			{
				break;
			}
			if (!Has(id))
			{
				s_mask |= Bit(id);
				earned.Add(CatCosmetics.Get(id).Name);
			}
		}
		if (earned.Count > 0)
		{
			Write();
			Publish();
		}
		return earned;
	}

	public static void TrickOrTreat(Vector3 at, string where)
	{
		if (!Season)
		{
			return;
		}
		Character localCharacter = Character.localCharacter;
		if (localCharacter == null || localCharacter.data.dead || PhotonNetwork.LocalPlayer == null || Vector3.Distance(localCharacter.Center, at) > 25f)
		{
			return;
		}
		int actorNumber = PhotonNetwork.LocalPlayer.ActorNumber;
		CatBrain catBrain = null;
		// Takes the first live cat owned by this client that is perched on this player, held by
		// them, or on the ground within 20 units.
		foreach (CatBrain cat in CatBrain.All)
		{
			if (cat != null && cat.ownerActor == actorNumber && !cat.soul && ((cat.perchActor == actorNumber && cat.Perched) || (cat.item.itemState == ItemState.Held && cat.item.holderCharacter == localCharacter) || (cat.item.itemState == ItemState.Ground && Vector3.Distance(cat.transform.position, localCharacter.Center) < 20f)))
			{
				catBrain = cat;
				break;
			}
		}
		if (catBrain == null)
		{
			return;
		}
		string name = SceneManager.GetActiveScene().name;
		if (name != s_scene)
		{
			s_scene = name;
			s_treated.Clear();
		}
		// Multiplication binds before XOR. The same rounded spot gives the same key, so
		// HashSet.Add returns false and a second lighting there in this scene pays nothing.
		int key = Mathf.RoundToInt(at.x) * 73856093 ^ Mathf.RoundToInt(at.y) * 19349663 ^ Mathf.RoundToInt(at.z) * 83492791;
		if (!s_treated.Add(key))
		{
			return;
		}
		catBrain.GetComponent<CatFx>()?.TreatBurst();
		if (catBrain.photonView.IsMine)
		{
			catBrain.Voice(CatSound.Trill);
		}
		List<string> earned = Earn(2);
		string displayName = catBrain.DisplayName;
		if (earned.Count == 0)
		{
			CatNet.Notice(CatWarrior.Speak("Trick or treat! " + displayName + " got a treat at " + where + ". (You've got every Halloween item!)"));
			return;
		}
		CatNet.Notice(CatWarrior.Speak($"Trick or treat! {displayName} found {string.Join(" and ", earned)} at {where}!  ({Owned} / {Count} Halloween items)"));
	}

	/// <summary>
	/// Runs once. Setting s_mask to 0 first means a missing or unreadable file still counts as
	/// loaded. The last parsable "treats=" line wins, masked to the ten item bits.
	/// </summary>
	private static void Load()
	{
		if (s_mask >= 0)
		{
			return;
		}
		s_mask = 0;
		try
		{
			if (!File.Exists(FilePath))
			{
				return;
			}
			foreach (string line in File.ReadAllLines(FilePath))
			{
				if (line.StartsWith("treats=") && int.TryParse(line.Substring(7), out var value))
				{
					s_mask = value & 0x3FF;
				}
			}
		}
		catch (Exception ex)
		{
			s_readFailed = true;
			Plugin.Log.LogWarning("Couldn't read your Halloween treats (won't overwrite them): " + ex.Message);
		}
	}

	/// <summary>
	/// A failure while writing the .tmp file leaves the existing file untouched.
	/// </summary>
	private static void Write()
	{
		if (s_readFailed)
		{
			return;
		}
		try
		{
			string tmp = FilePath + ".tmp";
			File.WriteAllText(tmp, "# PeakCats Halloween items you've trick-or-treated (yours to keep)\ntreats=" + s_mask + "\n");
			if (File.Exists(FilePath))
			{
				File.Replace(tmp, FilePath, null);
			}
			else
			{
				File.Move(tmp, FilePath);
			}
		}
		catch (Exception ex)
		{
			Plugin.Log.LogWarning("Couldn't save your Halloween treats: " + ex.Message);
		}
	}
}
