/*
 * Plays a scripted game session through the Play harness to check what a player does with a cat
 * held or nearby: feeding, giving and taking back items, petting, sleeping in the arms, the
 * command wheel, perching and copying emotes. Each test builds a fresh session with Start, which
 * turns on debug logging so asserts can read lines from play.Log. Cats come in through the adopt
 * panel with Adopt. Input is driven by play.Do text commands, by Wheel, and by direct host calls
 * for remote players and held buttons. The static helpers read live state off the local character
 * Game.Me at the moment they are called, and results are checked after waits long enough for the
 * game to act.
 */
using System;
using System.Globalization;
using System.Linq;
using PeakCats;
using Photon.Pun;
using UnityEngine;
using Xunit;
using STATUS = CharacterAfflictions.STATUSTYPE;

// A cat in your hands. Each job as a player runs it, then the rules it rests on.
public class HandsTests
{
    // A new game with the debug lines on (some results show only there).
    static Play Start()
    {
        var play = new Play();
        Plugin.DebugLogging.Value = true;
        return play;
    }

    /// <summary>
    /// Uses the invariant culture so the numbers keep a dot decimal separator whatever the
    /// machine's locale, in the same shape as literal commands such as "aim 0 0.2 2"; (0, 0.2, 2)
    /// gives "0 0.2 2".
    /// </summary>
    static string V(Vector3 v) => string.Format(CultureInfo.InvariantCulture, "{0} {1} {2}", v.x, v.y, v.z);

    // Adopts from the panel: in your hands, or on the ground where you look.
    static CatBrain Adopt(Play play, string name, string breed, Vector3? at = null)
    {
        // Only a given position moves the aim. Without one, the aim stays wherever the previous
        // step left it.
        if (at != null) play.Do("aim " + V(at.Value));
        // J opens the panel and J closes it again. The 2.5 s wait lets the spawn finish before the
        // cat is looked up.
        play.Do("key J", "click Adopt", at == null ? "click At your feet" : "click In hand", "type " + name, "click Adopt " + breed, "key J", "wait 2.5");
        // Single throws if no cat or more than one cat has this name, so each test gives its cats
        // distinct names.
        return play.Cats.Single(c => c.catName == name);
    }

    // Looks at the cat (the camera follows a frame later).
    static void LookAt(Play play, CatBrain cat) => play.Do("aim " + V(cat.transform.position + Vector3.up * 0.2f), "wait 0.1");

    /// <summary>
    /// Null when empty-handed or when the held item has no CatBrain. Callers that read InHand.item
    /// assume a cat is held.
    /// </summary>
    static CatBrain InHand => Game.Me.data.currentItem != null ? Game.Me.data.currentItem.GetComponent<CatBrain>() : null;
    /// <summary>
    /// A substring match over every GUI control, skipping controls with null text, so a prompt
    /// counts even inside longer text.
    /// </summary>
    static bool Shows(string text) => UnityHost.Controls.Any(c => c.Text != null && c.Text.Contains(text));
    /// <summary>
    /// Counts heart effect sprites by their object name across the whole scene at the moment of the
    /// call.
    /// </summary>
    static int Hearts => UnityEngine.Object.FindObjectsByType<SpriteRenderer>(FindObjectsSortMode.None).Count(r => r.name == "CatFx");
    /// <summary>
    /// True only when every item slot is empty.
    /// </summary>
    static bool PocketsEmpty => Game.Me.player.itemSlots.All(s => s.IsEmpty());
    static float Weight => Game.Me.refs.afflictions.GetCurrentStatus(STATUS.Weight);
    /// <summary>
    /// With what left null, any carried item counts; otherwise the carried item's name must match
    /// exactly.
    /// </summary>
    static bool Carries(CatBrain c, string what = null) => CatData.TryGetCarried(c.item.data, out Item i, out _) && (what == null || i.GetItemName() == what);
    /// <summary>
    /// Spawns the item as a room object on the ground at the given spot, not in anyone's hands.
    /// </summary>
    static Item Drop(string name, Vector3 at) => PhotonNetwork.InstantiateItemRoom(name, at, Quaternion.identity).GetComponent<Item>();

    // Presses the command key, points the mouse at the order where the wheel shows it, and lets go.
    static void Wheel(string order, float holdSeconds = 0f)
    {
        Game.Do("press " + Plugin.CommandKey.Value);
        // With a non-zero hold the wheel stays open that long before an order is picked, as the
        // Stay order in the first wheel test does.
        Game.Wait(holdSeconds);
        UnityHost.GuiControl b = UnityHost.Controls.FirstOrDefault(c => c.Text != null && c.Text.Contains(order));
        // GUI rects measure y from the top and mouse positions from the bottom, so y is flipped:
        // on a 1080-pixel screen a button centred at y 200 puts the mouse at 880. If no control
        // matches, the mouse is not moved.
        if (b != null) Game.Do(FormattableString.Invariant($"mouse {b.Rect.center.x} {Screen.height - b.Rect.center.y}"));
        // The key is released even when no button was found, so it is never left held.
        Game.Do("release " + Plugin.CommandKey.Value);
    }

    // ---- 1.3 feeding

    [Fact]
    public void Feeding_from_your_hand_shows_a_prompt_and_a_bar_uses_the_food_up_and_eases_hunger_with_hearts()
    {
        using var play = Start();
        CatBrain mochi = Adopt(play, "Mochi", "Snowball", new Vector3(0f, 0f, 2f));
        // Raises hunger so the apple's effect shows in the logged hunger value.
        mochi.vitals.Add(STATUS.Hunger, 0.3f);
        // Looks 0.2 up at the cat adopted at (0, 0, 2), the same offset LookAt uses.
        play.Do("take Apple", "aim 0 0.2 2", "wait 0.1");
        Assert.True(Shows("Hold  [Right-click]  to feed Mochi"));

        Item apple = Game.Me.data.currentItem;
        // Holds the button down directly so the progress bar can be sampled mid-hold. false picks
        // secondary use and true keeps it held, as the petting test's primary hold and release
        // show.
        PeakHost.HoldUse(Game.Me, false, true);
        Game.Wait(0.4f);
        // 0.4 s into the hold the bar must be partway, between 0.3 and 0.9. overrideForceProgress
        // shows that the feeding drives the bar, not the item's own use.
        Assert.True(apple.overrideForceProgress && apple.overrideProgress > 0.3f && apple.overrideProgress < 0.9f);
        play.Do("use secondary 0.5");

        Assert.Contains(play.Log, l => l.Contains("Cat 'Mochi' was fed Apple (hunger now 0.15"));
        Assert.True(Hearts >= 5);
        // apple == null relies on Unity's equality for destroyed objects: the eaten apple is gone,
        // not just dropped.
        Assert.True(apple == null && Game.Me.data.currentItem == null && PocketsEmpty);
    }

    [Fact]
    public void Refused_foods_are_turned_away_other_items_offered_to_carry_and_trail_mix_lasts_three_bites()
    {
        using var play = Start();
        // Padding spaces and a partial name still refuse the Mushroom, as the next prompt shows.
        Plugin.RefusedFoods.Value = " Mush ,pepper";
        CatBrain tiger = Adopt(play, "Tiger", "Marmalade", new Vector3(0f, 0f, 2f));
        play.Do("take Mushroom", "aim 0 0.2 2", "wait 0.1");
        Assert.True(Shows("Tiger won't eat that - hold  [Right-click]  to let them carry it"));
        play.Do("take Compass", "wait 0.1");
        Assert.True(Shows("Hold  [Right-click]  to give Tiger the Compass"));
        // This hold gives Tiger the Compass. With something already on its back, the carry offer
        // is gone and the Mushroom prompt only reports the refusal.
        play.Do("use secondary 1.5", "take Mushroom", "wait 0.1");
        Assert.True(Shows("Tiger sniffs the Mushroom and turns away"));
        play.Do("use secondary 1.5");
        // Holding at a refusal leaves the food in hand and logs no feeding.
        Assert.Equal("Mushroom", Game.Me.data.currentItem.GetItemName());
        Assert.DoesNotContain(play.Log, l => l.Contains("was fed"));

        // One Trail Mix takes three holds. It stays in hand after the first two and is used up by
        // the third.
        play.Do("take Trail Mix", "use secondary 1.5", "use secondary 1.5");
        Assert.Equal("Trail Mix", Game.Me.data.currentItem.GetItemName());
        play.Do("use secondary 1.5");
        Assert.Null(Game.Me.data.currentItem);
        Assert.Equal(3, play.Log.Count(l => l.Contains("Cat 'Tiger' was fed Trail Mix")));
    }

    // ---- 1.4 cats feed themselves

    [Fact]
    public void A_hungry_cat_walks_to_food_on_the_ground_and_eats_it_up()
    {
        using var play = Start();
        CatBrain tiger = Adopt(play, "Tiger", "Marmalade", new Vector3(0f, 0f, 2f));
        tiger.vitals.Add(STATUS.Hunger, 0.3f);
        // The berry lands about 6 m from the cat, so the 25 s wait covers both the walk and the
        // eating.
        Item berry = Drop("Berry", new Vector3(4f, 0.1f, 5f));
        Game.Wait(25f);

        Assert.Contains(play.Log, l => l.Contains("Cat 'Tiger' ate Berry"));
        Assert.True(berry == null);
        // A range rather than one value, to allow for the berry's ease and for hunger drifting
        // during the wait.
        Assert.InRange(tiger.vitals.Get(STATUS.Hunger), 0.2f, 0.25f);
    }

    [Fact]
    public void The_master_destroys_a_guests_eaten_item_only_if_it_is_food_on_the_ground_near_a_cat()
    {
        using var play = Start();
        CatBrain tiger = Adopt(play, "Tiger", "Marmalade", new Vector3(0f, 0f, 2f));
        Vector3 by = tiger.transform.position + new Vector3(0.5f, 0.1f, 0f);
        // Three items test one rule each: a food beside the cat, a food 30 m away, and a non-food
        // beside the cat.
        Item near = Drop("Apple", by), far = Drop("Apple", new Vector3(30f, 0.1f, 30f)), compass = Drop("Compass", by);
        var guest = PhotonHost.AddRemotePlayer("Guest");
        // The guest sends the same event for every item, carrying only the item's view id, so only
        // the master's own checks decide what is destroyed.
        foreach (Item it in new[] { near, far, compass }) PhotonHost.DeliverEvent(guest, 174, it.photonView.ViewID);
        // One engine step lets the delivered events be handled before the check.
        UnityHost.Step();

        Assert.True(near == null && far != null && compass != null);
    }

    // ---- 1.5 give and take back

    [Fact]
    public void A_cat_carries_the_item_you_give_it_and_hands_it_back_when_you_hold_it()
    {
        using var play = Start();
        CatBrain tiger = Adopt(play, "Tiger", "Marmalade", new Vector3(0f, 0f, 2f));
        play.Do("take Compass");
        LookAt(play, tiger);
        play.Do("use secondary 1.5");
        Assert.True(Carries(tiger, "Compass"));
        Assert.True(Game.Me.data.currentItem == null && PocketsEmpty);

        // This interact picks the cat up, which makes InHand the cat.
        play.Do("interact 0.5");
        Assert.Equal("Take item", InHand.item.UIData.secondaryInteractPrompt);
        play.Do("use secondary 1");
        Assert.Contains("Took the Compass off Tiger's back.", play.Notices);
        // The Compass lands in slot 0 because every pocket was empty after the gift.
        Assert.Equal("Compass", Game.Me.player.itemSlots[0].prefab.GetItemName());
        Assert.False(Carries(InHand));
        // Once the item is taken, the secondary prompt goes back to the shoulder ride.
        Assert.Equal("Ride on shoulders", InHand.item.UIData.secondaryInteractPrompt);
    }

    [Fact]
    public void The_host_takes_a_gift_only_from_its_holder_drops_a_second_beside_the_cat_and_gives_back_only_into_a_free_pocket()
    {
        using var play = Start();
        CatBrain tiger = Adopt(play, "Tiger", "Marmalade", new Vector3(0f, 0f, 2f));
        var guest = PhotonHost.AddRemotePlayer("Guest");
        Character scout = PeakHost.SpawnCharacter("Guest", new Vector3(2f, 0f, 2f), guest);
        // Sends the gift RPC as the guest, with the item id, a fresh item instance and the guest
        // character's view id as the giver.
        void Give(ushort id) => PhotonHost.DeliverRpc(guest, tiger.photonView, "RPC_GiveCarry", (int)id, new ItemInstanceData(Guid.NewGuid()), scout.photonView.ViewID);

        Give(5);                                      // a Compass the guest does not hold
        Assert.False(Carries(tiger));
        // Once the guest holds the item, the same gift goes through.
        PeakHost.GiveItem(scout, 5);
        Give(5);
        PeakHost.GiveItem(scout, 6);
        Give(6);                                      // a Flare, while it carries the Compass
        UnityHost.Step();
        // ALL_ITEMS may hold destroyed entries, hence the null check. Single also shows the Flare
        // was not duplicated.
        Item flare = Item.ALL_ITEMS.Single(i => i != null && i.GetItemName() == "Flare" && i.itemState == ItemState.Ground);
        Assert.True(Vector3.Distance(flare.transform.position, tiger.transform.position) < 1f);
        Assert.True(Carries(tiger, "Compass"));

        // The three items fill the pockets, so taking the Compass back is refused and it stays on
        // the cat.
        play.Do("take Apple", "take Berry", "take Coconut");
        LookAt(play, tiger);
        play.Do("interact 0.5", "use secondary 1");
        Assert.Contains("No room in your pockets for that.", play.Notices);
        Assert.True(Carries(InHand, "Compass"));
    }

    // ---- 1.6 petting

    [Fact]
    public void Petting_a_held_cat_strokes_it_with_hearts_and_a_purr_until_you_let_go()
    {
        using var play = Start();
        Adopt(play, "Mochi", "Snowball");
        play.Do("use primary 0.3");                   // let go before the cast: no petting
        Assert.DoesNotContain(play.Log, l => l.Contains("petting=True"));

        // Holds primary use past the cast, unlike the 0.3 s press above. The 1.5 s wait gives the
        // petting time to start.
        PeakHost.HoldUse(Game.Me, true, true);
        Game.Wait(1.5f);
        CatBrain mochi = InHand;
        Assert.True(mochi.petting);
        Assert.Contains(play.Log, l => l.Contains("Petting: released right hand of Player"));
        Assert.True(Hearts > 0);
        // The purr is a looping, playing audio source on the cat louder than 0.5.
        Assert.Contains(mochi.GetComponentsInChildren<AudioSource>(), a => a.loop && a.isPlaying && a.volume > 0.5f);

        // Letting go of the button must end the petting and give the hand back within a second.
        PeakHost.HoldUse(Game.Me, true, false);
        Game.Wait(1f);
        Assert.False(mochi.petting);
        Assert.Contains(play.Log, l => l.Contains("Petting: re-attached right hand"));
    }

    // ---- 1.7 holding and the backpack

    [Fact]
    public void A_cat_held_still_falls_asleep_and_calms_its_holder_while_SleepyCatCalms_is_on()
    {
        using var play = Start();
        Adopt(play, "Mochi", "Snowball");
        play.Do("wait 20", "walk -6 -6", "walk 0 40", "wait 20");   // walking (up the rock: stamina 0.6) keeps it awake
        Assert.False(InHand.sleeping);
        // Compared to 3 decimals, since stamina is a float.
        Assert.Equal(0.6f, Game.Me.data.currentStamina, 3);
        // After 15 s more without moving, the held cat is asleep.
        play.Do("wait 15");
        Assert.True(InHand.sleeping);

        float stamina = Game.Me.data.currentStamina;
        Game.Wait(10f);
        // 10 s at the noted rate gives 0.04, the middle of the range.
        Assert.InRange(Game.Me.data.currentStamina - stamina, 0.03f, 0.05f);   // 0.004 a second
        stamina = Game.Me.data.currentStamina;
        play.Do("set Cats.SleepyCatCalms false", "wait 5");
        // Exact equality: with the setting off, stamina gains nothing at all.
        Assert.Equal(stamina, Game.Me.data.currentStamina);

        // Cleared so that First below is the first sound after the throw.
        UnityHost.OneShots.Clear();
        play.Do("aim 0 2 6", "throw 0.6", "wait 3");   // thrown asleep: it wakes with a yelp, lands and goes on
        CatBrain mochi = play.Cats.Single();
        // The yelp is the first one-shot played after the throw.
        Assert.Equal("meow_0", UnityHost.OneShots.First().Clip.name);
        Assert.True(mochi.item.itemState == ItemState.Ground && !mochi.sleeping && mochi.mode != CatMode.Air);
        // Thrown toward z = 6, it must land past z = 3.
        Assert.True(mochi.transform.position.z > 3f);
    }

    [Fact]
    public void Vitals_pause_in_a_backpack_and_new_hold_settings_reach_live_cats()
    {
        using var play = Start();
        CatBrain mochi = Adopt(play, "Mochi", "Snowball", new Vector3(0f, 0f, 2f));
        // The state is set directly, as if stashed. Vitals check the item state rather than where
        // the cat sits.
        mochi.item.itemState = ItemState.InBackpack;
        float hunger = mochi.vitals.Get(STATUS.Hunger);
        Game.Wait(60f);
        // Exact equality over 60 s: nothing ticks while in the backpack.
        Assert.Equal(hunger, mochi.vitals.Get(STATUS.Hunger));
        mochi.item.itemState = ItemState.Ground;
        Game.Wait(60f);
        Assert.True(mochi.vitals.Get(STATUS.Hunger) > hunger + 0.02f);

        // Taken before the settings change so the hand's move can be seen.
        Vector3 hand = mochi.transform.Find("Hand_R").localPosition;
        play.Do("set Holding.HoldPos 0.1 -0.3 0.6", "set Holding.HoldYaw 90");
        Assert.Equal(new Vector3(0.1f, -0.3f, 0.6f), mochi.item.defaultPos);
        // Both the live cat and the prefab change, so cats spawned later also get the new hold.
        Assert.Equal(new Vector3(0.1f, -0.3f, 0.6f), Plugin.CatPrefab.defaultPos);
        Assert.NotEqual(hand, mochi.transform.Find("Hand_R").localPosition);
    }

    // ---- 1.8 the command wheel

    [Fact]
    public void The_command_wheel_sends_the_order_to_all_your_cats_or_the_one_you_look_at()
    {
        using var play = Start();
        CatBrain mochi = Adopt(play, "Mochi", "Snowball", new Vector3(0f, 0f, 2f));
        CatBrain tiger = Adopt(play, "Tiger", "Marmalade", new Vector3(-2f, 0f, 2f));
        // Aims at empty ground away from both cats, so the order goes to every cat.
        play.Do("aim 3 0 8", "wait 0.1");
        Wheel("Sit");
        Assert.Contains("Your cats: Sit!", play.Notices);
        Assert.All(new[] { mochi, tiger }, c => Assert.Equal((CatCommand.Sit, CatMode.Sit), (c.command, c.mode)));

        LookAt(play, mochi);
        // Holds the wheel a second while looking at Mochi, so only Mochi gets Stay and Tiger keeps
        // its Sit.
        Wheel("Stay", 1f);
        Assert.Contains("Mochi stays put!", play.Notices);
        Assert.Equal(CatCommand.Stay, mochi.command);
        Assert.Equal(CatCommand.Sit, tiger.command);
    }

    [Fact]
    public void Nap_Follow_Go_there_and_Come_each_do_their_deed()
    {
        using var play = Start();
        CatBrain mochi = Adopt(play, "Mochi", "Snowball", new Vector3(0f, 0f, 2f));
        LookAt(play, mochi);
        Wheel("Nap");
        Assert.True(mochi.sleeping);
        Wheel("Follow");
        Assert.False(mochi.sleeping);
        Assert.Equal(CatMode.Follow, mochi.mode);

        play.Do("aim 6 0 6", "wait 0.1");
        Wheel("Go there");
        // 12 s to walk to within 1.5 m of the target.
        Game.Wait(12f);
        Assert.True(Vector3.Distance(mochi.transform.position, new Vector3(6f, 0f, 6f)) < 1.5f);

        play.Do("walk 0 -30", "wait 1");
        Wheel("Come");
        // Checked with no wait after the wheel, so the cat must be near at once rather than
        // running the 30 m.
        Assert.True(Vector3.Distance(mochi.transform.position, Game.Me.transform.position) < 5f);
        // The filter drops other Mochi notices, such as the shoulder messages, leaving just the
        // four order replies in order.
        Assert.Equal(new[] { "Mochi curls up for a nap!", "Mochi follows you!", "Mochi heads over there!", "Mochi comes running!" },
                     play.Notices.Where(n => n.StartsWith("Mochi ") && n.EndsWith("!") && !n.Contains("shoulders")));
    }

    [Fact]
    public void The_wheel_needs_a_cat_on_the_ground_and_ground_to_go_to_Esc_cancels_D_pad_left_and_another_key_open_it()
    {
        using var play = Start();
        Adopt(play, "Mochi", "Snowball");
        play.Do("key G", "key H", "key G");           // in your hands, then on your shoulders
        // One refusal for each press, with the cat in hand and then on the shoulders.
        Assert.Equal(2, play.Notices.Count(n => n == "None of your cats are on the ground to command."));

        CatBrain tiger = Adopt(play, "Tiger", "Marmalade", new Vector3(0f, 0f, 2f));
        // Aims up into the sky, so there is no ground to send the cat to.
        play.Do("aim 0 30 10", "wait 0.1");
        Wheel("Go there");
        Assert.Contains("Look at some ground to send your cat there.", play.Notices);
        Assert.Equal(CatCommand.None, tiger.command);

        // Escape closes the wheel while G is still held, so the later release sends nothing.
        play.Do("press G", "wait 0.1", "key Escape");
        Assert.False(CatCommandWheel.IsOpen);
        play.Do("release G");
        Assert.Equal(CatCommand.None, tiger.command);

        play.Do("stick right 0 -1", "pad dpadLeft 0.2");   // down: Sit, but D-pad left opens the wheel only after 0.25 s
        Assert.Equal(CatCommand.None, tiger.command);
        // 0.3 s passes the 0.25 s threshold, so the wheel opens and the stick held down picks Sit.
        play.Do("pad dpadLeft 0.3", "stick right 0 0");
        Assert.Equal(CatCommand.Sit, tiger.command);

        // With the key set to None, G no longer opens the wheel.
        play.Do("set Controls.CommandKey None", "press G");
        Assert.False(CatCommandWheel.IsOpen);
        // Wheel presses whatever CommandKey holds, K after this rebinding.
        play.Do("release G", "set Controls.CommandKey K");
        Wheel("Stay");
        Assert.Equal(CatCommand.Stay, tiger.command);
    }

    // ---- 1.9 perching

    [Fact]
    public void The_perch_key_puts_the_cat_in_your_hands_on_your_shoulders_and_adds_its_weight()
    {
        using var play = Start();
        Adopt(play, "Mochi", "Snowball");
        float weight = Weight;
        play.Do("key H", "wait 0.5");

        CatBrain mochi = play.Cats.Single();
        Assert.True(mochi.Perched && mochi.Rider == Game.Me && Game.Me.data.currentItem == null);
        // The perched cat sits within 0.3 m of the character's Torso bone.
        Assert.True(Vector3.Distance(mochi.transform.position, Game.Me.transform.Find("Torso").position) < 0.3f);
        Assert.Equal(weight + 0.05f, Weight, 3);     // (2 + age 0 + carried 0) * 0.025
        Assert.Contains("Mochi hops onto your shoulders!  [H] or hold [Tab] / D-pad down to take them down.", play.Notices);
    }

    [Fact]
    public void A_second_perch_is_refused_and_a_rider_comes_down_beside_you_or_into_free_arms()
    {
        using var play = Start();
        Adopt(play, "Mochi", "Snowball");
        // Mochi goes up first, so Tiger's later perch is refused and Tiger stays in hand.
        play.Do("key H");
        Adopt(play, "Tiger", "Marmalade");
        play.Do("key H");
        Assert.Contains("You already have a cat on your shoulders.", play.Notices);
        Assert.Equal("Tiger", InHand.catName);

        // A 0.3 s hold of Tab is too short, and Mochi stays up.
        play.Do("hold Tab 0.3");
        Assert.True(play.Cats.Single(c => c.catName == "Mochi").Perched);
        play.Do("hold Tab 1");                        // hands full: set down beside you
        CatBrain mochi = play.Cats.Single(c => c.catName == "Mochi");
        Assert.True(!mochi.Perched && mochi.item.itemState == ItemState.Ground);
        // Set down between 0.5 and 1.5 m from the player.
        Assert.InRange(Vector3.Distance(mochi.transform.position, Game.Me.transform.position), 0.5f, 1.5f);
        // Taking the rider down removes all of its weight.
        Assert.Equal(0f, Weight, 3);

        play.Do("key H", "key H");                    // Tiger up, then down into your free arms
        Assert.Equal("Tiger", InHand.catName);
        // RidingOn returns null once no cat rides the player.
        Assert.Null(CatBrain.RidingOn(Game.Me));
    }

    // ---- 1.24 copying emotes

    [Fact]
    public void Your_cats_copy_your_emote_in_your_arms_and_on_the_ground()
    {
        using var play = Start();
        CatBrain tiger = Adopt(play, "Tiger", "Marmalade", new Vector3(0f, 0f, 2f));
        Adopt(play, "Mochi", "Snowball");
        // One emote is copied both by a cat on the ground and by the cat in hand.
        play.Do("emote A_Scout_Emote_Dance1", "wait 1");
        Assert.True(tiger.Emoting && InHand.Emoting);
    }

    [Fact]
    public void Cats_farther_than_25_m_an_unknown_emote_and_CopyEmotes_off_are_left_out()
    {
        using var play = Start();
        CatBrain tiger = Adopt(play, "Tiger", "Marmalade", new Vector3(0f, 0f, 2f));
        LookAt(play, tiger);
        // Sitting keeps Tiger where it is while the player walks 30 m away, past the 25 m reach.
        Wheel("Sit");
        play.Do("walk 0 -30");
        Adopt(play, "Mochi", "Snowball");
        play.Do("emote A_Scout_Emote_Wave");
        Assert.True(InHand.Emoting && !tiger.Emoting);

        // Waits for the wave to end before trying an emote the cats don't know.
        Game.Wait(4f);
        play.Do("emote A_Scout_Emote_Moonwalk");
        Assert.False(InHand.Emoting);
        // With copying off, even a known emote is ignored.
        play.Do("set Cats.CopyEmotes false", "emote A_Scout_Emote_Wave");
        Assert.False(InHand.Emoting);
    }
}
