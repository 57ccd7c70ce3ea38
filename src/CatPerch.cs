/*
 * Handles the local player's shoulder-perch controls and the extra weight of a riding cat. Each
 * frame CatPerchInput updates the held cat's secondary prompt, lets the perch key perch the held
 * cat or release the riding one, and releases the rider after the unselect key is held for 0.6 s.
 * Patch_PerchWeight adds the rider's weight on top after the game recomputes weight.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace PeakCats
{
    sealed class CatPerchInput : MonoBehaviour
    {
        float holdUnselect;

        void Update()
        {
            Character c = Character.localCharacter;
            // A missing or dead character, or an open cat panel, blocks input and resets the hold
            // timer.
            if (c == null || CatPanel.IsOpen || c.data.dead)
            {
                holdUnselect = 0f;
                return;
            }

            CatItem held = c.data.currentItem as CatItem;
            CatBrain riding = CatBrain.RidingOn(c);
            if (held != null && held.GetComponent<CatBrain>() != null)
            {
                // The prompt depends on whether the held cat is carrying an item.
                held.UIData.secondaryInteractPrompt = CatData.TryGetCarried(held.data, out _, out _) ? "Take item" : "Ride on shoulders";
            }

            // The perch key perches the cat in hand, or lets a riding one go; holding the unselect
            // key also lets it go.
            Keyboard kb = Keyboard.current;
            // Key.None disables the key; a cat in hand takes priority over releasing the rider.
            if (kb != null && Plugin.PerchKey.Value != Key.None && kb[Plugin.PerchKey.Value].wasPressedThisFrame && c.CanDoInput())
            {
                if (held != null)
                {
                    held.GetComponent<CatBrain>()?.RequestPerch();
                }
                else if (riding != null)
                {
                    riding.RequestUnperch();
                }
            }

            bool unselectHeld = riding != null && CharacterInput.action_unselectSlot != null
                                && CharacterInput.action_unselectSlot.IsPressed() && c.CanDoInput();
            holdUnselect = unselectHeld ? holdUnselect + Time.deltaTime : 0f;
            if (holdUnselect > 0.6f)
            {
                // -999 stops the release from firing again until the key is let go, which resets
                // the timer to zero.
                holdUnselect = -999f;
                riding.RequestUnperch();
            }
        }
    }

    /// <summary>A cat riding on your shoulders adds to your carry weight.</summary>
    [HarmonyLib.HarmonyPatch(typeof(CharacterAfflictions), "UpdateWeight")]
    static class Patch_PerchWeight
    {
        static void Postfix(CharacterAfflictions __instance)
        {
            Character c = __instance.character;
            // Only the owner's own character gets the extra weight.
            if (c == null || !c.photonView.IsMine)
            {
                return;
            }
            CatBrain b = CatBrain.RidingOn(c);
            if (b == null)
            {
                return;
            }
            // Each unit of PerchWeight adds 0.025 to the Weight status; for example a weight of 4
            // adds 0.1.
            __instance.SetStatus(CharacterAfflictions.STATUSTYPE.Weight,
                __instance.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Weight) + b.PerchWeight * 0.025f, true);
        }
    }
}
