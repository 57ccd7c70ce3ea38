/*
 * Draws a status bar above each cat on the game's HUD canvas every frame, styled after the game's
 * own stamina bar. LateUpdate builds a Bar the first time it sees each cat in CatBrain.All and
 * positions it through UpdateBar. It destroys bars whose cat is destroyed or inactive. All bars
 * sit under one layer object, and the layer is rebuilt with every bar whenever the game's
 * StaminaBar instance changes. Each bar lays out a stamina section and affliction segments left to
 * right within a fixed width, with a thin extra-stamina strip underneath.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace PeakCats;

internal class CatHud : MonoBehaviour
{
	/// <summary>
	/// One affliction segment: a disabled copy of the game's BarAffliction object, resized by
	/// UpdateBar every frame.
	/// </summary>
	private class Seg
	{
		public CharacterAfflictions.STATUSTYPE type;

		public GameObject go;

		public RectTransform rt;
	}

	private class Bar
	{
		public RectTransform root;

		public RectTransform container;

		public RectTransform empty;

		public RectTransform fill;

		public RectTransform extra;

		public Image fillImg;

		public List<Seg> segs = new List<Seg>();
	}

	/// <summary>
	/// Full bar width at scale 1. The stamina section and affliction segments share this width.
	/// </summary>
	internal const float BaseW = 118f;

	private const float BaseH = 12f;

	/// <summary>
	/// Smallest width of a shown affliction segment at scale 1, so a tiny amount is still visible.
	/// </summary>
	internal const float MinSeg = 12f;

	private static readonly Color Fill = new Color(0.35f, 0.78f, 0f, 1f);

	private static readonly Color Empty = new Color(0.35f, 0.78f, 0f, 0.35f);

	private static readonly Color Extra = new Color(1f, 0.82f, 0.15f, 1f);

	private readonly Dictionary<CatBrain, Bar> bars = new Dictionary<CatBrain, Bar>();

	/// <summary>
	/// Keys are collected here first because the dictionary can't be changed while it is being
	/// enumerated.
	/// </summary>
	private readonly List<CatBrain> gone = new List<CatBrain>();

	private RectTransform layer;

	private StaminaBar source;

	/// <summary>
	/// Scratch array for segment widths, reused each frame and only ever grown.
	/// </summary>
	private float[] widthBuf = new float[16];

	private void LateUpdate()
	{
		GUIManager gui = GUIManager.instance;
		Camera camera = MainCamera.instance != null ? MainCamera.instance.cam : null;
		// A missing HUD piece, a missing camera or the option being off hides the bars but keeps
		// them.
		if (gui == null || gui.hudCanvas == null || gui.bar == null || gui.bar.afflictions == null || camera == null || !Plugin.ShowStatusBars.Value)
		{
			HideAll();
			return;
		}
		// Build clones the current StaminaBar's afflictions and sprite. When that bar changes,
		// every bar and the layer are destroyed, and bars are rebuilt below on demand.
		if (layer == null || source != gui.bar)
		{
			foreach (Bar old in bars.Values)
			{
				if (old.root != null)
				{
					Object.Destroy(old.root.gameObject);
				}
			}
			bars.Clear();
			source = gui.bar;
			if (layer != null)
			{
				Object.Destroy(layer.gameObject);
			}
			layer = new GameObject("PeakCatsBars", typeof(RectTransform)).GetComponent<RectTransform>();
			layer.SetParent(gui.hudCanvas.transform, false);
			layer.anchorMin = layer.anchorMax = Vector2.zero;
			layer.pivot = new Vector2(0.5f, 0.5f);
			layer.sizeDelta = Vector2.zero;
		}
		foreach (CatBrain cat in CatBrain.All)
		{
			if (cat != null && cat.vitals != null)
			{
				if (!bars.TryGetValue(cat, out var catBar))
				{
					bars[cat] = catBar = Build();
				}
				UpdateBar(catBar, cat, camera);
			}
		}
		gone.Clear();
		foreach (KeyValuePair<CatBrain, Bar> entry in bars)
		{
			if (entry.Key == null || !entry.Key.isActiveAndEnabled)
			{
				gone.Add(entry.Key);
			}
		}
		foreach (CatBrain cat in gone)
		{
			if (bars[cat].root != null)
			{
				Object.Destroy(bars[cat].root.gameObject);
			}
			bars.Remove(cat);
		}
	}

	private void HideAll()
	{
		foreach (Bar value in bars.Values)
		{
			if (value.root != null && value.root.gameObject.activeSelf)
			{
				value.root.gameObject.SetActive(false);
			}
		}
	}

	/// <summary>
	/// bar.container is created before ColourBar is first called, because ColourBar parents each
	/// strip to it.
	/// </summary>
	private Bar Build()
	{
		Bar bar = new Bar();
		RectTransform ColourBar(string name, Color c)
		{
			GameObject go = new GameObject(name, new Type[3]
			{
				typeof(RectTransform),
				typeof(CanvasRenderer),
				typeof(Image)
			});
			go.transform.SetParent(bar.container, false);
			RectTransform rt = (RectTransform)go.transform;
			LeftCentre(rt);
			Image img = go.GetComponent<Image>();
			// Copies the game's stamina-fill sprite as a sliced image. Without a template the
			// Image keeps no sprite and draws a plain rectangle in colour c.
			Image template = StaminaFillImage(source);
			if (template != null && template.sprite != null)
			{
				img.sprite = template.sprite;
				img.type = Image.Type.Sliced;
				img.pixelsPerUnitMultiplier = template.pixelsPerUnitMultiplier;
			}
			img.color = c;
			img.raycastTarget = false;
			return rt;
		}
		bar.root = new GameObject("CatBar", typeof(RectTransform)).GetComponent<RectTransform>();
		bar.root.SetParent(layer, false);
		bar.root.anchorMin = bar.root.anchorMax = Vector2.zero;
		bar.root.pivot = new Vector2(0.5f, 0.5f);
		bar.root.sizeDelta = Vector2.zero;
		bar.container = new GameObject("Container", typeof(RectTransform)).GetComponent<RectTransform>();
		bar.container.SetParent(bar.root, false);
		Vector2 centre = new Vector2(0.5f, 0.5f);
		bar.container.pivot = centre;
		bar.container.anchorMin = bar.container.anchorMax = centre;
		bar.empty = ColourBar("StaminaEmpty", Empty);
		bar.fill = ColourBar("StaminaFill", Fill);
		bar.fillImg = bar.fill.GetComponent<Image>();
		bar.extra = ColourBar("ExtraStamina", Extra);
		// Only afflictions listed in CatVitals.Shown get a segment, in the order the game's bar
		// holds them.
		foreach (BarAffliction affliction in source.afflictions)
		{
			if (affliction == null || Array.IndexOf(CatVitals.Shown, affliction.afflictionType) < 0)
			{
				continue;
			}
			GameObject copy = Object.Instantiate(affliction.gameObject, bar.container);
			copy.name = "Cat_" + affliction.afflictionType.ToString();
			Transform[] children = copy.GetComponentsInChildren<Transform>(true);
			foreach (Transform child in children)
			{
				if (child != null && child.name == "StaminaInfo")
				{
					Object.Destroy(child.gameObject);
				}
			}
			BarAffliction copyBar = copy.GetComponent<BarAffliction>();
			if (copyBar != null)
			{
				// Disabling the copied script leaves sizing to UpdateBar. The inner rtf is then
				// stretched to fill the segment so it follows the width set by Place.
				copyBar.enabled = false;
			}
			RectTransform segRt = (RectTransform)copy.transform;
			LeftCentre(segRt);
			if (copyBar != null && copyBar.rtf != null && copyBar.rtf != segRt)
			{
				copyBar.rtf.anchorMin = Vector2.zero;
				copyBar.rtf.anchorMax = Vector2.one;
				copyBar.rtf.pivot = new Vector2(0.5f, 0.5f);
				copyBar.rtf.anchoredPosition = Vector2.zero;
				copyBar.rtf.sizeDelta = Vector2.zero;
				copyBar.rtf.offsetMin = copyBar.rtf.offsetMax = Vector2.zero;
				copyBar.rtf.localScale = Vector3.one;
			}
			Graphic[] graphics = copy.GetComponentsInChildren<Graphic>(true);
			foreach (Graphic graphic in graphics)
			{
				// No piece takes raycasts, so the bars never block clicks on UI behind them.
				graphic.raycastTarget = false;
			}
			copy.SetActive(false);
			bar.segs.Add(new Seg
			{
				type = affliction.afflictionType,
				go = copy,
				rt = segRt
			});
		}
		// Later siblings draw on top. The empty strip goes to the back with the fill just above
		// it, followed by the extra strip and the segments.
		bar.empty.SetAsFirstSibling();
		bar.fill.SetSiblingIndex(1);
		return bar;
	}

	/// <summary>
	/// Returns the first Image whose name contains "Fill", otherwise the first Image found, or
	/// null.
	/// </summary>
	private static Image StaminaFillImage(StaminaBar sb)
	{
		if (sb == null || sb.staminaBar == null)
		{
			return null;
		}
		Image first = null;
		Image[] images = sb.staminaBar.GetComponentsInChildren<Image>(true);
		foreach (Image image in images)
		{
			if (image.name.Contains("Fill"))
			{
				return image;
			}
			if (first == null)
			{
				first = image;
			}
		}
		return first;
	}

	/// <summary>
	/// Centre anchor with a left pivot makes anchoredPosition.x the left edge measured from the
	/// container's centre. That is why UpdateBar starts at -width / 2.
	/// </summary>
	private static void LeftCentre(RectTransform rt)
	{
		Vector2 centre = new Vector2(0.5f, 0.5f);
		rt.anchorMax = centre;
		rt.anchorMin = centre;
		rt.pivot = new Vector2(0f, 0.5f);
		rt.anchoredPosition = Vector2.zero;
		rt.sizeDelta = Vector2.zero;
		rt.localScale = Vector3.one;
	}

	private static void Place(RectTransform rt, float x, float w, float h)
	{
		rt.sizeDelta = new Vector2(Mathf.Max(0f, w), h);
		rt.anchoredPosition = new Vector2(x, 0f);
	}

	/// <summary>
	/// A bar shows when the cat is neither in a backpack nor a soul. It also needs the local player
	/// to be holding the cat, or the head point to be in front of the camera and within
	/// StatusBarRange.
	/// </summary>
	private void UpdateBar(Bar bar, CatBrain b, Camera cam)
	{
		float scale = Mathf.Max(0.01f, Plugin.StatusBarScale.Value);
		bool heldByMe = b.item.itemState == ItemState.Held && b.item.holderCharacter != null && b.item.holderCharacter.IsLocal;
		Vector3 head = b.HeadPosition + Vector3.up * 0.25f;
		float distance = Vector3.Distance(cam.transform.position, head);
		Vector3 screen = cam.WorldToScreenPoint(head);
		bool visible = b.item.itemState != ItemState.InBackpack && !b.soul && (heldByMe || (screen.z > 0f && distance < Plugin.StatusBarRange.Value));
		if (bar.root.gameObject.activeSelf != visible)
		{
			bar.root.gameObject.SetActive(visible);
		}
		if (!visible)
		{
			return;
		}
		if (heldByMe)
		{
			// A cat held by the local player is drawn horizontally centred, 22% up the screen,
			// instead of over its head.
			screen = new Vector3(Screen.width * 0.5f, Screen.height * 0.22f, 1f);
		}
		screen.y += 28f * scale;
		bar.root.position = screen;
		CatVitals vitals = b.vitals;
		float width = BaseW * scale;
		float height = BaseH * scale;
		float minSeg = Mathf.Clamp(MinSeg * scale, 0f, width);
		// MaxStamina is the stamina section's share of the width, and the rest is room for
		// afflictions. At scale 1 with MaxStamina 0.8, the section is 94.4 wide and room is 23.6.
		float staminaWidth = vitals.MaxStamina * width;
		float room = Mathf.Max(0f, width - staminaWidth);
		float used = 0f;
		if (widthBuf.Length < bar.segs.Count)
		{
			widthBuf = new float[bar.segs.Count];
		}
		float[] widths = widthBuf;
		for (int i = 0; i < bar.segs.Count; i++)
		{
			float amount = vitals.Get(bar.segs[i].type);
			// Amounts at or below 0.01 get width 0. Others get at least minSeg but no more than
			// the room left. In the example, an amount of 0.05 (5.9 wide) is raised to 12, leaving
			// 11.6 for later segments.
			widths[i] = amount > 0.01f ? Mathf.Min(Mathf.Max(minSeg, width * amount), Mathf.Max(0f, room - used)) : 0f;
			used += widths[i];
		}
		if (used > room)
		{
			staminaWidth = Mathf.Max(0f, width - used);
		}
		bar.container.sizeDelta = new Vector2(width, height);
		float left = -width * 0.5f;
		// Current stamina fills from the left and is capped at the stamina section. Pieces under
		// half a unit wide are hidden.
		float filled = Mathf.Clamp(vitals.stamina * width, 0f, staminaWidth);
		Place(bar.empty, left, staminaWidth, height);
		SetActive(bar.empty.gameObject, staminaWidth > 0.5f);
		Place(bar.fill, left, filled, height);
		SetActive(bar.fill.gameObject, filled > 0.5f);
		// With infinite stamina the fill oscillates between the fill and extra colours on a sine
		// of Time.time * 6.
		Color fillColour = vitals.InfiniteStamina ? Color.Lerp(Fill, Extra, 0.5f + 0.5f * Mathf.Sin(Time.time * 6f)) : Fill;
		if (bar.fillImg != null && bar.fillImg.color != fillColour)
		{
			bar.fillImg.color = fillColour;
		}
		// At scale 1 the strip is 3 high, and its centre sits at -(12 + 3) / 2 - 2 = -9.5, just
		// under the bar.
		float extraWidth = Mathf.Clamp01(vitals.extraStamina) * width;
		float extraHeight = Mathf.Max(2f, 3f * scale);
		SetActive(bar.extra.gameObject, extraWidth > 0.5f);
		if (extraWidth > 0.5f)
		{
			bar.extra.sizeDelta = new Vector2(extraWidth, extraHeight);
			bar.extra.anchoredPosition = new Vector2(left, -(height + extraHeight) * 0.5f - 2f * scale);
		}
		// Segments follow the stamina section in list order, and hidden segments take no space.
		float x = left + staminaWidth;
		for (int j = 0; j < bar.segs.Count; j++)
		{
			Seg seg = bar.segs[j];
			bool shown = widths[j] > 0f;
			SetActive(seg.go, shown);
			if (shown)
			{
				Place(seg.rt, x, widths[j], height);
				x += widths[j];
			}
		}
	}

	private static void SetActive(GameObject go, bool on)
	{
		if (go.activeSelf != on)
		{
			go.SetActive(on);
		}
	}
}
