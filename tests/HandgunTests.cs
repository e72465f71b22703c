/*
 * Exercises the streamlined-control helper, the slide control lever and the decocker on one held
 * handgun, using only simulated hand input and frame steps. Each test starts from the
 * constructor's state: a streamlined hand already holding a gun with safety, slide-release and
 * slide-lock flags on. It then adds the helper, lever or decocker it needs. Frame counts stand for
 * time at 90 frames a second, so 36 frames is 0.4 s and 180 frames is 2 s. Hammer state is read by
 * reflection from a non-public field.
 */
using FistVR;
using UnityEngine;
using Xunit;

public class HandgunTests : Rig
{
    /// <summary>
    /// The gun under test; the constructor gives it a slide, hammer and trigger so the posing and
    /// slide-position checks have objects to act on.
    /// </summary>
    private readonly Handgun gun;
    private readonly FVRViveHand hand;
    /// <summary>
    /// Set only by WithHelper and left null in tests that never call it; destroying it is how one
    /// test checks that the controls are handed back.
    /// </summary>
    private AdvancedHandgunHelper helper;
    /// <summary>
    /// Set only by WithLever; tests read its text, its geometry angle and call its
    /// SimpleInteraction.
    /// </summary>
    private AdvancedHandgunSlideControl lever;

    public HandgunTests()
    {
        // The helper's stick and BY handling is tested in streamlined mode; some tests switch the
        // hand out of it to see the classic behaviour.
        hand = Hand(streamlined: true);
        gun = new GameObject("gun").AddComponent<Handgun>();
        gun.Slide = gun.gameObject.AddComponent<HandgunSlide>();
        gun.Hammer = Child("hammer", gun.transform, Vector3.zero).transform;
        gun.Trigger = Child("trigger", gun.transform, Vector3.zero).transform;
        gun.TriggerHeld = 20f;
        // All three are set true so the tests can watch the helper turn the safety and
        // slide-release controls off and later restore them.
        gun.HasSafety = gun.HasSafetyControl = gun.HasSlideReleaseControl = true;
        // The gun is held from the start, so input on this hand reaches it without each test
        // grabbing it.
        gun.BeginInteraction(hand);
    }

    /// <summary>
    /// Reads the hammer state through Rig.Field reflection without changing it.
    /// </summary>
    private bool Cocked { get { return Field<bool>(gun, "m_isHammerCocked"); } }

    private void WithHelper() { helper = gun.gameObject.AddComponent<AdvancedHandgunHelper>(); }

    /// <summary>
    /// Add keeps the object inactive while the fields are set, so the lever's Awake already sees
    /// Settings; H6 relies on this. An empty settings list turns slide speed presets off.
    /// </summary>
    private void WithLever(bool hushPuppy = true, params AdvancedHandgunSlideControl.SlideControlSetting[] settings)
    {
        GameObject go = Child("lever", gun.transform, Vector3.zero);
        lever = Add<AdvancedHandgunSlideControl>(go, l =>
        {
            l.ControlGeo = Child("geo", go.transform, Vector3.zero).transform;
            l.TextRoot = Child("text", go.transform, Vector3.zero);
            l.TextField = l.TextRoot.AddComponent<TextMesh>();
            l.AudEvent_Switch = new AudioEvent();
            l.EnableHushPuppyLock = hushPuppy;
            l.EnableSlideSpeedSettings = settings.Length > 0;
            l.Settings = settings;
        });
    }

    /// <summary>
    /// Each call is one frame at the new value, so two calls with the same value hold it for two
    /// frames.
    /// </summary>
    private void Trigger(float value)
    {
        hand.Input.TriggerFloat = value;
        Frames(1);
    }

    [Fact]
    public void H1_StickTapCocksAndHoldDecocksOnceWhileHeld()
    {
        // A one-frame touchpad press counts as a tap and cocks the hammer. The decock needs 32
        // held frames: after 31 the hammer is still cocked and the 32nd drops it, about 0.36 s.
        WithHelper();
        Press(ref hand.Input.TouchpadPressed, 1);
        Assert.True(Cocked);

        hand.Input.TouchpadPressed = true;
        Frames(31);
        Assert.True(Cocked);
        Frames(1);
        Assert.False(Cocked);
        // Re-cocking while the pad is still down stays cocked for 20 more frames, so the decock
        // fires once per hold. The final assertion shows that releasing after a long hold does not
        // cock it again as a tap.
        gun.CockHammer(true);
        Frames(20);
        Assert.True(Cocked);
        gun.DeCockHammer(true, false);
        hand.Input.TouchpadPressed = false;
        Frames(1);
        Assert.False(Cocked);
    }

    [Fact]
    public void H2_StreamlinedTakesOverSafetyAndSlideReleaseAndByHoldTogglesLockThroughLever()
    {
        // Lever first, then helper; after one frame in streamlined mode the helper has cleared
        // both control flags.
        WithLever();
        WithHelper();
        Frames(1);
        Assert.False(gun.HasSafetyControl || gun.HasSlideReleaseControl);

        // A 36-frame hold engages the slide lock through the lever, which shows the hush-puppy
        // text and buzzes the hand; it does not also toggle safety.
        Press(ref hand.Input.BYButtonPressed, 36);
        Assert.True(gun.IsSLideLockMechanismEngaged);
        Assert.Equal("LOCKED (HUSH PUPPY)", lever.TextField.text);
        Assert.Contains(hand.Buzzer.Buzz_BeginInteraction, hand.Buzzes);
        Assert.False(gun.IsSafetyEngaged);

        // A 5-frame press is still a tap, so it toggles safety and leaves the lock alone; the
        // tap/hold boundary lies between 5 and 36 frames.
        Press(ref hand.Input.BYButtonPressed, 5);
        Assert.True(gun.IsSafetyEngaged);
        Assert.True(gun.IsSLideLockMechanismEngaged);

        // Leaving streamlined mode gives both controls back within one frame.
        hand.IsInStreamlinedMode = false;
        Frames(1);
        Assert.True(gun.HasSafetyControl && gun.HasSlideReleaseControl);
    }

    [Fact]
    public void H2_ControlsComeBackOnLettingGoAndOnDestroy()
    {
        WithHelper();
        Frames(1);
        // Letting go restores both flags, and grabbing again removes them.
        gun.EndInteraction(hand);
        Frames(1);
        Assert.True(gun.HasSafetyControl && gun.HasSlideReleaseControl);

        gun.BeginInteraction(hand);
        Frames(1);
        Assert.False(gun.HasSafetyControl);
        // Destroying the helper restores the flags with no frame stepped in between.
        Object.Destroy(helper);
        Assert.True(gun.HasSafetyControl && gun.HasSlideReleaseControl);
    }

    [Fact]
    public void H2_ByTapDropsCaughtSlideElseCyclesSelectorElseTogglesSafety()
    {
        WithHelper();
        gun.HasFireSelector = true;
        // With the slide caught back, a tap only sends it forward; the selector index stays 0.
        gun.Slide.CurPos = HandgunSlide.SlidePos.LockedBack;
        Press(ref hand.Input.BYButtonPressed, 1);
        Assert.Equal(HandgunSlide.SlidePos.Forward, gun.Slide.CurPos);
        Assert.Equal(0, gun.FireSelectorModeIndex);

        // With the slide forward and a selector present, a tap cycles the selector from 0 to 1 and
        // leaves safety alone; only without a selector does a tap toggle safety.
        Press(ref hand.Input.BYButtonPressed, 1);
        Assert.Equal(1, gun.FireSelectorModeIndex);
        Assert.False(gun.IsSafetyEngaged);

        gun.HasFireSelector = false;
        Press(ref hand.Input.BYButtonPressed, 1);
        Assert.True(gun.IsSafetyEngaged);
    }

    [Fact]
    public void H2_ByHoldWithoutLeverTogglesTheHandgunsOwnLockOnlyWithSlideForward()
    {
        WithHelper();
        // Without a lever, holds toggle the handgun's own slide lock on, then off.
        gun.HasSlideLockFunctionality = true;
        Press(ref hand.Input.BYButtonPressed, 36);
        Assert.True(gun.IsSLideLockMechanismEngaged);
        Press(ref hand.Input.BYButtonPressed, 36);
        Assert.False(gun.IsSLideLockMechanismEngaged);

        // With the slide back, a hold neither engages the lock nor falls back to a safety toggle.
        gun.Slide.CurPos = HandgunSlide.SlidePos.Back;
        Press(ref hand.Input.BYButtonPressed, 36);
        Assert.False(gun.IsSLideLockMechanismEngaged);
        Assert.False(gun.IsSafetyEngaged);
    }

    [Fact]
    public void H3_CockedTriggerBreaksOncePerPullAndResets()
    {
        WithHelper();
        // While cocked, the test expects TriggerBreakThreshold at 2, above any pull it applies,
        // while the shot itself breaks between 0.29 and 0.31.
        gun.CockHammer(true);

        Trigger(0.29f);
        Assert.Equal(2f, gun.TriggerBreakThreshold);
        Assert.Equal(0, gun.ShotsFired);
        Trigger(0.31f);
        Assert.Equal(1, gun.ShotsFired);
        // Going to 0.5, down to 0.25 and back to 0.31 gives no second shot and no reset sound.
        // 0.19 does reset, so the reset point lies between 0.19 and 0.25.
        Trigger(0.5f);
        Trigger(0.25f);
        Trigger(0.31f);
        Assert.Equal(1, gun.ShotsFired);
        Assert.DoesNotContain(FirearmAudioEventType.TriggerReset, gun.AudioEvents);

        Trigger(0.19f);
        Assert.Contains(FirearmAudioEventType.TriggerReset, gun.AudioEvents);
        Assert.True(gun.HasTriggerReset && Field<bool>(gun, "m_isSeerReady"));
        // After the reset the same 0.31 pull fires shot 2.
        Trigger(0.31f);
        Assert.Equal(2, gun.ShotsFired);

        // Once the hammer is down, the threshold reads 0.85.
        gun.DeCockHammer(true, false);
        Trigger(0f);
        Assert.Equal(0.85f, gun.TriggerBreakThreshold);
    }

    [Fact]
    public void H3_RegrabResetsTheTriggerAndUncockedTheHandgunBreaksAtDoubleAction()
    {
        WithHelper();
        // Set before any trigger input; the uncocked pull should break at 0.7.
        helper.DoubleActionBreakThreshold = 0.7f;
        gun.CockHammer(true);
        // Two frames at full pull fire only once.
        Trigger(1f);
        Trigger(1f);
        Assert.Equal(1, gun.ShotsFired);

        // Letting go, grabbing again and pulling from 0 to 0.5 fires a second shot.
        gun.EndInteraction(hand);
        Frames(1);
        gun.BeginInteraction(hand);
        Trigger(0f);
        Trigger(0.5f);
        Assert.Equal(2, gun.ShotsFired);

        // Uncocked, 0.65 stays under the 0.7 break. At 0.7 the third shot comes after two frames,
        // and afterwards the hammer reads cocked.
        gun.DeCockHammer(true, false);
        Trigger(0f);
        Trigger(0.65f);
        Assert.Equal(2, gun.ShotsFired);
        Trigger(0.7f);
        Trigger(0.7f);
        Assert.Equal(3, gun.ShotsFired);
        Assert.True(Cocked);
    }

    [Fact]
    public void H3_NoBreakWithSafetyOnSlideBackOrMissingMagazine()
    {
        WithHelper();
        // Each blocker is tried alone with the trigger at 0.5: safety on, slide back, then
        // magazine safety with no magazine; none of them fires.
        gun.CockHammer(true);
        gun.ToggleSafety();
        Trigger(0.5f);
        gun.ToggleSafety();
        gun.Slide.CurPos = HandgunSlide.SlidePos.Back;
        Trigger(0.5f);
        gun.Slide.CurPos = HandgunSlide.SlidePos.Forward;
        gun.HasMagazineSafety = true;
        Trigger(0.5f);
        Assert.Equal(0, gun.ShotsFired);

        // With a magazine inserted and the trigger still at 0.5, the one shot fires.
        gun.Magazine = new FVRFireArmMagazine();
        Trigger(0.5f);
        Assert.Equal(1, gun.ShotsFired);
    }

    [Fact]
    public void H4_HammerAndTriggerArePosedInLateUpdate()
    {
        WithHelper();
        gun.CockHammer(true);
        // Poses are set in LateUpdate, so one frame after the change the cocked hammer reads 45°
        // and the trigger 12.1°.
        Trigger(0.15f);
        Assert.Equal(45f, gun.Hammer.localEulerAngles.x, 3);
        Assert.Equal(12.1f, gun.Trigger.localEulerAngles.x, 3);

        // With the slide at half travel, the cocked hammer reads 52.5° instead of 45°.
        gun.Slide.SlideLerp = 0.5f;
        Frames(1);
        Assert.Equal(52.5f, gun.Hammer.localEulerAngles.x, 3);

        // Decocked, the hammer reads 30°. With the slide fully forward and the trigger held at
        // 0.425 for two frames, it reads 22.5°.
        gun.DeCockHammer(true, false);
        Frames(1);
        Assert.Equal(30f, gun.Hammer.localEulerAngles.x, 3);
        gun.Slide.SlideLerp = 1f;
        Trigger(0.425f);
        Trigger(0.425f);
        Assert.Equal(22.5f, gun.Hammer.localEulerAngles.x, 3);
    }

    [Fact]
    public void H5_LeverTogglesLockOnlyWithSlideForwardAndShowsTextForItsDuration()
    {
        WithLever();
        Assert.False(lever.TextRoot.activeSelf);
        // With the slide not forward, the lever does nothing: no lock and no sound.
        gun.Slide.CurPos = HandgunSlide.SlidePos.Back;
        lever.SimpleInteraction(hand);
        Assert.False(gun.IsSLideLockMechanismEngaged);
        Assert.Empty(SM.Played);

        gun.Slide.CurPos = HandgunSlide.SlidePos.Forward;
        // With the slide forward, one use locks the slide, turns the geometry to 45°, plays one
        // switch sound and shows the text.
        lever.SimpleInteraction(hand);
        Assert.True(gun.IsSLideLockMechanismEngaged);
        Assert.Equal(45f, lever.ControlGeo.localEulerAngles.x, 3);
        Assert.Single(SM.Played);
        Assert.True(lever.TextRoot.activeSelf);
        // The text lasts 180 frames, 2 s: it is still shown after 179 frames and gone after 181.
        Frames(179);
        Assert.True(lever.TextRoot.activeSelf);
        Frames(2);
        Assert.False(lever.TextRoot.activeSelf);

        // A second use unlocks, returns the geometry to 0° and shows the cycling text.
        lever.SimpleInteraction(hand);
        Assert.False(gun.IsSLideLockMechanismEngaged);
        Assert.Equal(0f, lever.ControlGeo.localEulerAngles.x, 3);
        Assert.Equal("CYCLING (UNLOCKED)", lever.TextField.text);
    }

    [Fact]
    public void H6_PresetsApplyFirstOnAwakeAndCycle()
    {
        // Preset i has angle 10·i and speeds i+1 to i+4, so each value identifies its preset;
        // preset 2 gives 20°, 3, 4, 5 and 6.
        var presets = new AdvancedHandgunSlideControl.SlideControlSetting[3];
        for (int i = 0; i < 3; i++)
        {
            presets[i] = new AdvancedHandgunSlideControl.SlideControlSetting
            {
                SettingName = "P" + i, SelectorPosition = 10f * i, ForwardSpeed = i + 1, RearwardSpeed = i + 2, HeldSpeed = i + 3, SpringStiffness = i + 4
            };
        }
        // The hush-puppy lock is off. The first preset is applied during Awake, so forward speed
        // is already 1 before any use.
        WithLever(false, presets);
        Assert.Equal(1f, gun.Slide.Speed_Forward);

        // Three uses step through presets 1 and 2, then wrap to 0, each setting the text, the
        // angle and all four slide values.
        foreach (int i in new[] { 1, 2, 0 })
        {
            lever.SimpleInteraction(hand);
            Assert.Equal("P" + i, lever.TextField.text);
            Assert.Equal(10f * i, lever.ControlGeo.localEulerAngles.x, 3);
            Assert.Equal(new[] { i + 1f, i + 2f, i + 3f, i + 4f }, new[] { gun.Slide.Speed_Forward, gun.Slide.Speed_Rearward, gun.Slide.Speed_Held, gun.Slide.SpringStiffness });
        }
        Assert.False(gun.IsSLideLockMechanismEngaged);
    }

    /// <summary>
    /// The decocker's pressed pose is 30 and the gun's safety poses are 15 on and 5 off; useSafety
    /// makes the component pose the gun's safety transform instead of its own.
    /// </summary>
    private StreamlineDecocker Decocker(bool useSafety)
    {
        var d = gun.gameObject.AddComponent<StreamlineDecocker>();
        d.Handgun = gun;
        d.Decocker = Child("decocker", gun.transform, Vector3.zero).transform;
        d.DecockerPressed = 30f;
        gun.Safety = Child("safety", gun.transform, Vector3.zero).transform;
        gun.SafetyOn = 15f;
        gun.SafetyOff = 5f;
        d.UsesHandgunSafetyObjectInstead = useSafety;
        return d;
    }

    [Fact]
    public void H7_StreamlinedAxDecocksOncePerPressAndPosesTheDecocker()
    {
        StreamlineDecocker d = Decocker(false);
        // Holding AX decocks on the first frame and moves the decocker to 30 on local x.
        gun.CockHammer(true);
        hand.Input.AXButtonPressed = true;
        Frames(1);
        Assert.False(Cocked);
        Assert.Equal(30f, d.Decocker.localPosition.x, 3);
        // Re-cocking while AX stays down keeps the hammer cocked for 5 frames: one decock per
        // press.
        gun.CockHammer(true);
        Frames(5);
        Assert.True(Cocked);

        hand.Input.AXButtonPressed = false;
        Frames(1);
        Assert.Equal(0f, d.Decocker.localPosition.x, 3);
    }

    [Fact]
    public void H7_ClassicTouchpadDirectionMustBeClickedPushedAndWithin45Degrees()
    {
        StreamlineDecocker d = Decocker(true);
        d.InputType = StreamlineDecocker.EInputType.TouchpadDown;
        hand.IsInStreamlinedMode = false;
        gun.CockHammer(true);
        // A click with the stick at (0, -0.15) does not decock.
        hand.Input.TouchpadAxes = new Vector2(0f, -0.15f);
        Press(ref hand.Input.TouchpadPressed, 1);
        // (0.8, -0.7) is about 48.8° from straight down, outside 45°, so this click is refused
        // too.
        hand.Input.TouchpadAxes = new Vector2(0.8f, -0.7f);
        Press(ref hand.Input.TouchpadPressed, 1);
        // (0.5, -0.6) is about 39.8° from down, inside 45°, but nothing happens until the pad is
        // clicked.
        hand.Input.TouchpadAxes = new Vector2(0.5f, -0.6f);
        Frames(1);
        Assert.True(Cocked);

        // Clicking in that direction decocks. Because useSafety is true, it poses the gun's safety
        // at 15, and releasing sets it to 5.
        hand.Input.TouchpadPressed = true;
        Frames(1);
        Assert.False(Cocked);
        Assert.Equal(15f, gun.Safety.localEulerAngles.x, 3);
        hand.Input.TouchpadPressed = false;
        Frames(1);
        Assert.Equal(5f, gun.Safety.localEulerAngles.x, 3);
    }
}
