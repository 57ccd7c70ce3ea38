/*
 * Loads PNG textures from an icons folder beside the plugin and caches every lookup, including
 * misses. Init must run first, because until it sets the folder every lookup caches null for good.
 * Portraits for coats 0 to 15 use a fixed array with a tried flag. Other coats and named icons use
 * string-keyed dictionaries.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace PeakCats;

internal static class CatIcons
{
	private static readonly Dictionary<string, Texture2D> s_cache = new Dictionary<string, Texture2D>();

	private static readonly Texture2D[,] s_quick = new Texture2D[16, 2];

	/// <summary>
	/// Indexed by coat and by 0 for open or 1 for closed. A lookup that returned null is not
	/// attempted again.
	/// </summary>
	private static readonly bool[,] s_tried = new bool[16, 2];

	private static string s_dir;

	public static void Init(string pluginDir)
	{
		s_dir = Path.Combine(pluginDir, "icons");
	}

	public static Texture2D Portrait(int coat, bool closed)
	{
		if (coat < 0 || coat >= 16)
		{
			return Load(coat, closed);
		}
		int slot = closed ? 1 : 0;
		if (!s_tried[coat, slot])
		{
			s_tried[coat, slot] = true;
			s_quick[coat, slot] = Load(coat, closed);
		}
		return s_quick[coat, slot];
	}

	private static Texture2D Load(int coat, bool closed)
	{
		// For example, coat 3 closed reads portrait_3_closed.png. LoadImage resizes the 2x2
		// placeholder to the image's size.
		string key = $"portrait_{coat}_{(closed ? "closed" : "open")}";
		if (s_cache.TryGetValue(key, out var value))
		{
			return value;
		}
		string path = s_dir != null ? Path.Combine(s_dir, key + ".png") : null;
		if (path != null && File.Exists(path))
		{
			value = new Texture2D(2, 2, TextureFormat.RGBA32, true);
			value.name = "PeakCats_" + key;
			value.LoadImage(File.ReadAllBytes(path));
			value.wrapMode = TextureWrapMode.Clamp;
		}
		// Null is cached too, so a file added later is never picked up.
		s_cache[key] = value;
		return value;
	}

	private static readonly Dictionary<string, Texture2D> s_named = new Dictionary<string, Texture2D>();

	public static Texture2D Named(string name)
	{
		if (s_named.TryGetValue(name, out var value))
		{
			return value;
		}
		string path = s_dir != null ? Path.Combine(s_dir, name + ".png") : null;
		if (path != null && File.Exists(path))
		{
			value = new Texture2D(2, 2, TextureFormat.RGBA32, true);
			value.name = "PeakCats_" + name;
			value.LoadImage(File.ReadAllBytes(path));
			value.wrapMode = TextureWrapMode.Clamp;
		}
		s_named[name] = value;
		// Misses return Unity's white texture, while null stays cached.
		return value ?? Texture2D.whiteTexture;
	}

	public static Texture2D ItemIcon()
	{
		return Portrait(7, closed: false) ?? Texture2D.whiteTexture;
	}
}
