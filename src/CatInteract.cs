using Photon.Pun;
using UnityEngine;
using Zorro.Core;

namespace PeakCats
{
    /// <summary>
    /// Each frame, decides whether the local player's held item can be fed or given to the aimed
    /// cat. It drives the hold-to-confirm progress bar and the on-screen prompt.
    /// </summary>
    internal class CatInteract : MonoBehaviour
    {
        const float Reach = 3.2f;

        static readonly RaycastHit[] s_hits = new RaycastHit[16];
        CatBrain target;
        float progress;
        Item progressItem;
        string prompt;
        // Set during Update while we're offering the held item to a cat.
        public static bool TargetingCat;
        static float giveLockUntil;

        void Update()
        {
            prompt = null;
            Character me = Character.localCharacter;
            Item held = me != null ? me.data.currentItem : null;
            // Not while the game's own interaction is aiming at a character.
            bool gameTargetsCharacter = Interaction.instance != null && Interaction.instance.hasValidTargetCharacter;
            // Only a non-cat held item, with the player able to act and alive and awake, can
            // target a cat.
            CatBrain aimed = held != null && !(held is CatItem) && !gameTargetsCharacter && me.CanDoInput()
                             && !me.data.passedOut && !me.data.dead ? AimedCat(me) : null;
            // A cat with soul set is treated as not aimed at all.
            if (aimed != null && aimed.soul) aimed = null;

            // Can we feed the held item to the cat (see CatFood)?
            bool edible = aimed != null && CatFood.IsEdible(held);
            bool refusing = edible && CatFood.Refuses(held);
            bool feed = edible && !refusing;

            // Can this item be handed to this cat to carry? Backpacks are left alone here.
            bool give = aimed != null && !aimed.IsStray && !feed
                && !(held is Backpack) && !aimed.GetComponent<CatCarry>().Carrying;

            TargetingCat = aimed != null && (feed || give);
            // This prompt stays only if nothing can be done. The refusing-but-giveable case is
            // reworded below.
            if (aimed != null && refusing && !give)
                prompt = aimed.DisplayName + " sniffs the " + held.GetItemName() + " and turns away";
            if (aimed != null && (feed || give))
            {
                // A negative instant Hunger change means the item lowers hunger. Then the prompt
                // says "feed" rather than "use ... on".
                bool fillsHunger = CatFood.For(held).instant[(int)CharacterAfflictions.STATUSTYPE.Hunger] < 0f;
                string key = CatPanel.UsingPad ? "[LT]" : "[Right-click]";
                prompt = feed ? "Hold  " + key + "  to " + (fillsHunger ? "feed" : "use the " + held.GetItemName() + " on") + " " + aimed.DisplayName
                    : refusing ? aimed.DisplayName + " won't eat that - hold  " + key + "  to let them carry it"
                    : "Hold  " + key + "  to give " + aimed.DisplayName + " the " + held.GetItemName();

                // Hold to feed/give - the bar shows while you hold, like other interactions.
                // Secondary (RMB), same as the other "use the item" interactions in the game.
                if (!me.input.useSecondaryIsPressed) { Reset(held); return; }
                // Turning to a different cat mid-hold restarts the bar.
                if (target != null && target != aimed) { Reset(held); return; }
                // After a give that waits for the master's confirmation, further gives are blocked
                // for 1.5s. Feeding isn't blocked.
                if (!feed && Time.time <= giveLockUntil) { Reset(held); return; }
                target = aimed;
                // Hold time is 70% of the item's use time, at least 0.5s. For example, 2s becomes
                // 1.4s and 0.5s becomes 0.5s. An item with no use time takes 0.8s.
                float time = Mathf.Max(0.5f, held.usingTimePrimary > 0f ? held.usingTimePrimary * 0.7f : 0.8f);
                progress += Time.deltaTime / time;
                ShowProgress(held, progress);
                if (progress >= 1f)
                {
                    if (feed) Feed(me, held, aimed);
                    else Give(me, held, aimed);
                    Reset(held);
                }
                // Returns here so the Reset below doesn't wipe progress that is still building.
                return;
            }
            Reset(held);
        }

        void ShowProgress(Item held, float p)
        {
            progressItem = held;
            held.overrideProgress = Mathf.Clamp01(p);
            held.overrideForceProgress = true;
        }

        /// <summary>
        /// Clears the override on the item that got it, which may differ from the one now held.
        /// </summary>
        void Reset(Item held)
        {
            progress = 0f;
            target = null;
            if (progressItem != null)
            {
                progressItem.overrideProgress = 0f;
                progressItem.overrideForceProgress = false;
            }
            progressItem = null;
        }

        /// <summary>
        /// Sphere-casts from the camera, skipping our own body and held item, and returns the
        /// nearest hit only if it's a CatItem. The cast reaches 1.5 past Reach, but the cat itself
        /// must lie within Reach of our centre. At most 16 hits are considered.
        /// </summary>
        internal static CatBrain AimedCat(Character me)
        {
            Transform cam = MainCamera.instance != null ? MainCamera.instance.transform : null;
            if (cam == null) return null;
            int count = Physics.SphereCastNonAlloc(cam.position, 0.12f, cam.forward, s_hits, Reach + 1.5f, ~0, QueryTriggerInteraction.Ignore);
            RaycastHit hit = default;
            float best = float.MaxValue;
            Character ch = null;
            for (int i = 0; i < count; i++)  // no LINQ - kinder on the GC
            {
                Collider c = s_hits[i].collider;
                if (c == null) continue;
                if (CharacterRagdoll.TryGetCharacterFromCollider(c, ref ch) && ch == me) continue;
                if (Item.TryGetItemFromCollider(c, out Item it) && it.itemState == ItemState.Held && it.holderCharacter == me) continue;
                if (s_hits[i].distance < best) { best = s_hits[i].distance; hit = s_hits[i]; }
            }

            if (hit.collider == null || !Item.TryGetItemFromCollider(hit.collider, out Item item) || !(item is CatItem)) return null;
            // A cat in a backpack, or one we hold ourselves, can't be targeted.
            if (item.itemState == ItemState.InBackpack || (item.itemState == ItemState.Held && item.holderCharacter == me)) return null;
            if (Vector3.Distance(item.transform.position, me.Center) > Reach) return null;
            return item.GetComponent<CatBrain>();
        }

        static void Feed(Character me, Item food, CatBrain cat)
        {
            Plugin.D($"Feeding {food.GetItemName()} to '{cat.DisplayName}'");
            // Everyone runs the cat's state, so a guest's meals move it for the whole room.
            cat.photonView.RPC(nameof(CatBrain.RPC_Fed), RpcTarget.All, (int)food.itemID, me.photonView.ViewID);
            // Once TakeBite has nothing left, the item is used up.
            if (!CatFood.TakeBite(food)) food.StartCoroutine(food.ConsumeDelayed(true));
        }

        static void Give(Character me, Item held, CatBrain cat)
        {
            // The give acts on the selected slot, so nothing happens with no slot selected or an
            // empty one.
            Optionable<byte> slot = me.refs.items.currentSelectedSlot;
            if (slot.IsNone) return;
            ItemSlot itemSlot = me.player.GetItemSlot(slot.Value);
            if (itemSlot == null || itemSlot.IsEmpty()) return;

            Plugin.D($"Giving {held.GetItemName()} to '{cat.DisplayName}' to carry");
            // A master from 131 on confirms the take (GiveTaken) before the slot is emptied;
            // with an older master we empty the slot ourselves.
            bool viaMaster = CatNet.FeatureOf(PhotonNetwork.MasterClient) >= 131;
            if (viaMaster)
            {
                // Remember what we offered, so GiveTaken can empty the slot once the master takes it.
                pendingGive = (slot.Value, itemSlot.prefab.itemID, Time.time);
                // Matches the 1.5s lock that Update checks before another give.
                giveLockUntil = Time.time + 1.5f;
            }
            cat.photonView.RPC(nameof(CatBrain.RPC_GiveCarry), RpcTarget.MasterClient,
                (int)itemSlot.prefab.itemID, itemSlot.data, me.photonView.ViewID);
            // A confirming master empties the slot later through GiveTaken; only the older path
            // empties it here.
            if (viaMaster) return;
            me.player.EmptySlot(slot, true);
            me.refs.items.EquipSlot(Optionable<byte>.None);
        }

        // The master took the item we offered the cat: empty its slot. Only an item with our
        // pending id, and only within 15s of offering.
        public static void GiveTaken(int itemId)
        {
            Character me = Character.localCharacter;
            if (me == null || me.player == null || pendingGive.itemId != itemId
                || Time.time - pendingGive.time > 15f) return;
            ItemSlot slot = me.player.GetItemSlot(pendingGive.slot);
            // The pending offer is cleared before the slot checks, so one confirmation can empty
            // at most one slot.
            pendingGive = (0, -1, -99f);
            if (slot == null || slot.IsEmpty() || slot.prefab.itemID != itemId) return;
            Optionable<byte> s = Optionable<byte>.Some(slot.itemSlotID);
            // Unequips only when the emptied slot was the selected one.
            bool equipped = me.refs.items.currentSelectedSlot.IsSome && me.refs.items.currentSelectedSlot.Value == slot.itemSlotID;
            me.player.EmptySlot(s, true);
            if (equipped) me.refs.items.EquipSlot(Optionable<byte>.None);
        }

        void OnGUI()
        {
            if (prompt == null) return;
            // Built lazily here because GUI.skin is only usable inside OnGUI.
            if (style == null) style = new GUIStyle(GUI.skin.label)
            { fontSize = 20, alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
            // A 600x30 strip, centred horizontally, 70px below the screen centre.
            Rect r = new Rect(Screen.width * 0.5f - 300f, Screen.height * 0.5f + 70f, 600f, 30f);
            Color was = GUI.color;
            string text = CatWarrior.Speak(prompt);
            // A dark copy 2px down-right is drawn first as a drop shadow.
            GUI.color = new Color(0f, 0f, 0f, 0.6f); GUI.Label(new Rect(r.x + 2f, r.y + 2f, r.width, r.height), text, style);
            GUI.color = Color.white; GUI.Label(r, text, style);
            GUI.color = was;
        }

        // The slot, item id and time of the last item offered to a cat.
        static (byte slot, int itemId, float time) pendingGive = (0, -1, -99f);

        GUIStyle style;
    }
}
