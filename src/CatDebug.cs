using UnityEngine;

namespace PeakCats;

/// <summary>Shows the latest notice on screen for a few seconds.</summary>
internal class CatDebug : MonoBehaviour
{
    private void OnGUI()
    {
        float age = Time.unscaledTime - CatNet.LastNoticeTime;   // unscaled, so a pause doesn't stretch the notice
        if (age > 5f || string.IsNullOrEmpty(CatNet.LastNotice)) return;
        // Built lazily because GUI.skin is only usable inside OnGUI.
        style ??= new GUIStyle(GUI.skin.box) { fontSize = 18, alignment = TextAnchor.MiddleCenter, wordWrap = true };
        Color c = GUI.color;
        // Fully opaque until age 4, then fades to zero at age 5.
        GUI.color = new Color(1, 1, 1, Mathf.Clamp01(5f - age));
        GUI.Box(new Rect(Screen.width * 0.5f - 300, Screen.height * 0.12f, 600, 44), CatNet.LastNotice, style);
        GUI.color = c;
    }
    private GUIStyle style;
}
