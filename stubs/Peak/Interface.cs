// Stand-in for PEAK's screen side: the HUD (GUIManager, StaminaBar, BarAffliction), the main camera, sound,
// name plates, the end screen, interaction, localized text and IInteractibleConstant. Nothing is drawn.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;

public class GUIManager : MonoBehaviour
{
    public static GUIManager instance;

    public Canvas hudCanvas;
    public StaminaBar bar;

    private void Awake()
    {
        instance = this;
    }

    /// <summary>Shows the hint that a scout is reaching for something (nothing is drawn).</summary>
    public void Grasp()
    {
    }

    /// <summary>Updates the cursor and input for the open windows (there is no cursor here).</summary>
    public void UpdateWindowStatus()
    {
    }
}

/// <summary>The HUD's stamina bar, with one segment per status.</summary>
public class StaminaBar : MonoBehaviour
{
    public RectTransform staminaBar;
    public BarAffliction[] afflictions;
}

/// <summary>The segment of one status on the stamina bar.</summary>
public class BarAffliction : MonoBehaviour
{
    public CharacterAfflictions.STATUSTYPE afflictionType;
    public RectTransform rtf;
}

/// <summary>The game's camera: it looks out of the local character's head, along its look direction.</summary>
public class MainCamera : MonoBehaviour
{
    public static MainCamera instance;

    public Camera cam;

    private void Awake()
    {
        instance = this;
        cam = GetComponent<Camera>();
    }

    private void LateUpdate()
    {
        Character me = Character.localCharacter;
        if (me == null) return;
        transform.position = me.Head;
        if (me.data.lookDirection.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(me.data.lookDirection);
    }
}

public class SFX_Player : MonoBehaviour
{
    public static SFX_Player instance;

    public AudioMixerGroup defaultMixerGroup;

    private void Awake()
    {
        instance = this;
    }
}

/// <summary>The ghost a dead scout watches through (loaded from Resources "PlayerGhost").</summary>
public class PlayerGhost : MonoBehaviour
{
    public Renderer[] PlayerRenderers;
}

/// <summary>One name plate: its text and the character it names.</summary>
public class PlayerName : MonoBehaviour
{
    public CharacterInteractible characterInteractable;
    public TextMeshProUGUI text;
}

/// <summary>The name plates over the scouts; each frame every plate shows its character's name.</summary>
public class UIPlayerNames : MonoBehaviour
{
    public PlayerName[] playerNameText = new PlayerName[0];

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void UpdateName(int index)
    {
        PlayerName plate = playerNameText[index];
        plate.text.text = plate.characterInteractable.character.characterName;
    }

    private void Update()
    {
        for (int i = 0; i < playerNameText.Length; i++)
        {
            PlayerName plate = playerNameText[i];
            if (plate != null && plate.characterInteractable != null && plate.characterInteractable.character != null)
                UpdateName(i);
        }
    }
}

/// <summary>One scout's window on the end screen.</summary>
public class EndScreenScoutWindow : MonoBehaviour
{
    public TextMeshProUGUI scoutName;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Init(Character character)
    {
        scoutName.text = character.characterName;
    }
}

/// <summary>The local scout's interaction aim.</summary>
public class Interaction : MonoBehaviour
{
    public static Interaction instance;

    public bool hasValidTargetCharacter;

    private void Awake()
    {
        instance = this;
    }
}

public static class LocalizedText
{
    private static readonly Dictionary<string, string> english = new Dictionary<string, string>
    {
        { "OPEN", "Open" }
    };

    /// <summary>The English text of that id (the id itself when there is none). The flag is not used here.</summary>
    public static string GetText(string id, bool extra)
    {
        return english.TryGetValue(id, out string text) ? text : id;
    }
}

/// <summary>Something a scout interacts with by holding the interact key.</summary>
public interface IInteractibleConstant
{
    bool IsInteractible(Character interactor);
    bool IsConstantlyInteractable(Character interactor);
    float GetInteractTime(Character interactor);
    void Interact(Character interactor);
    void Interact_CastFinished(Character interactor);
    void CancelCast(Character interactor);
    void ReleaseInteract(Character interactor);
    Vector3 Center();
    Transform GetTransform();
    string GetInteractionText();
    string GetName();
    void HoverEnter();
    void HoverExit();
}
