/*
 * Builds Derringer and Flaregun break-open guns from plain game objects, then drives them by
 * setting hand positions, velocities and touchpad presses and running frames. Each test checks the
 * hinge angle, the hinge state, chambers, audio events and hand buzzes. The Derringer tests cover
 * opening with the latch hand, falling open under gravity and swinging shut, switching barrels and
 * handing muzzle devices to barrels. The Flaregun tests cover unlatching by tilting the off hand,
 * following the hand along the barrel's arc and kinematic gravity swings. Some tests write
 * m_hingeState or m_curBarrel directly to jump into a phase.
 */
using System.Collections.Generic;
using FistVR;
using UnityEngine;
using Xunit;

/// <summary>
/// Both chambers and muzzles hang under the hinge, so they swing with it. Barrel 0 holds a spent
/// round and barrel 1 a live one, and the frame hand holds the gun from the start.
/// </summary>
public class DerringerTests : Rig
{
    private readonly FVRViveHand frameHand;
    private readonly FVRViveHand latchHand;
    private readonly Derringer gun;
    private DerringerBarrelLatch latch;

    public DerringerTests()
    {
        frameHand = Hand();
        latchHand = Hand();
        gun = new GameObject("derringer").AddComponent<Derringer>();
        gun.Hinge = Child("hinge", gun.transform, Vector3.zero).transform;
        gun.HingeValues = new Vector2(0f, 60f);
        for (int i = 0; i < 2; i++)
        {
            var chamber = Child("chamber", gun.Hinge, Vector3.zero).AddComponent<FVRFireArmChamber>();
            // Round types 1 and 2 let the D3 tests tell from gun.RoundType which barrel is
            // current.
            chamber.RoundType = (FireArmRoundType)(i + 1);
            chamber.IsFull = true;
            // The muzzles sit 0.03 above and 0.13 below the hinge, 0.1 ahead of it; the D4
            // distances are measured from these points.
            Transform muzzle = Child("muzzle", gun.Hinge, new Vector3(0f, i == 0 ? 0.03f : -0.13f, 0.1f)).transform;
            gun.Barrels.Add(new Derringer.DerringerBarrel { Chamber = chamber, MuzzlePoint = muzzle });
        }
        gun.Barrels[0].Chamber.IsSpent = true;
        gun.BeginInteraction(frameHand);
    }

    /// <summary>
    /// The angle reads in the range 0 to 360, so a hinge opened to -60 reads 300.
    /// </summary>
    private float Hinge { get { return gun.Hinge.localEulerAngles.x; } }

    private void WithLatch(bool grab = true)
    {
        // The latch sits 0.1 ahead of the hinge, and Chord(1) puts the latch hand on that point,
        // so grabbing starts with the barrel closed.
        latch = Child("latch", gun.Hinge, new Vector3(0f, 0f, 0.1f)).AddComponent<DerringerBarrelLatch>();
        if (grab) latch.BeginInteraction(latchHand);
        Chord(1f);
        Frames(1);
    }

    /// <summary>Puts the latch hand at fraction f of the chord from fully open (0) to closed (1).</summary>
    private void Chord(float f)
    {
        // This is the latch point swung through the full 60 degrees of HingeValues; the hand moves
        // on the straight chord to the closed point, not on the arc.
        Vector3 open = Quaternion.AngleAxis(60f, Vector3.right) * new Vector3(0f, 0f, 0.1f);
        latchHand.Input.Pos = open + (new Vector3(0f, 0f, 0.1f) - open) * f;
    }

    private void KickOut()
    {
        gun.m_hingeState = Derringer.HingeState.KickOut;
        Frames(1);
    }

    [Fact]
    public void D1_LatchHandOpensArmsEjectsSpentOnceAndSnapsShut()
    {
        gun.HasLatchPiece = gun.HasExtractor = true;
        gun.LatchPiece = Child("latchPiece", gun.transform, Vector3.zero).transform;
        gun.LatchValues = new Vector2(0f, 20f);
        gun.Extractor = Child("extractor", gun.Hinge, Vector3.zero).transform;
        gun.Extractor_Values = new Vector2(0f, 0.01f);
        WithLatch();
        Assert.Same(latch, gun.AltGrip);

        // With the latch hand still at the closed point, the kick-out ends Open at 0 degrees with
        // the chambers accessible.
        KickOut();
        Assert.Equal(Derringer.HingeState.Open, gun.m_hingeState);
        Assert.Equal(0f, Hinge, 3);
        Assert.Contains(FirearmAudioEventType.BreachOpen, gun.AudioEvents);
        Assert.True(gun.Barrels[1].Chamber.IsAccessible);

        Chord(0.3f);
        Frames(1);
        // 42 of 60 degrees is a lerp of 0.7, which drives the latch piece to 0.7 × 20 = 14 and the
        // extractor to 0.7 × 0.01 = 0.007.
        Assert.Equal(42f, Hinge, 3);
        Assert.Equal(0.7f, gun.m_hingeLerp, 3);
        Assert.Equal(14f, gun.LatchPiece.localEulerAngles.x, 3);
        Assert.Equal(0.007f, gun.Extractor.localPosition.z, 4);
        // Only the spent round in barrel 0 is ejected; the live round in barrel 1 stays.
        Assert.False(gun.Barrels[0].Chamber.IsFull);
        Assert.True(gun.Barrels[1].Chamber.IsFull);
        // Barrel 0 is refilled with a spent round, and it stays full at 0.6, so the eject happens
        // once per opening.
        gun.Barrels[0].Chamber.IsFull = gun.Barrels[0].Chamber.IsSpent = true;
        Chord(0.6f);
        Frames(1);
        Assert.True(gun.Barrels[0].Chamber.IsFull);

        Chord(0.8f);
        Frames(1);
        Assert.Equal(Derringer.HingeState.Closed, gun.m_hingeState);
        Assert.Equal(0f, Hinge, 3);
        Assert.Equal(FirearmAudioEventType.BreachClose, gun.AudioEvents[gun.AudioEvents.Count - 1]);
        Assert.False(gun.Barrels[0].Chamber.IsAccessible);
        Assert.Contains(frameHand.Buzzer.Buzz_BeginInteraction, frameHand.Buzzes);
        Assert.Contains(latchHand.Buzzer.Buzz_BeginInteraction, latchHand.Buzzes);

        // Releasing the frame hand clears AltGrip after one frame.
        gun.EndInteraction(frameHand);
        Frames(1);
        Assert.Null(gun.AltGrip);
    }

    [Fact]
    public void D1_ArmedPushSnapsShutByVelocityAndLiveRoundsEjectWhenNotOnlySpent()
    {
        WithLatch();
        latch.AutoEjectOnlySpent = false;
        KickOut();
        // Halfway along the chord the gun stays Open; opening further to 0.3 then ejects the live
        // round as well.
        Chord(0.5f);
        Frames(1);
        Assert.Equal(Derringer.HingeState.Open, gun.m_hingeState);
        Chord(0.3f);
        Frames(1);
        Assert.False(gun.Barrels[1].Chamber.IsFull);

        Chord(0.5f);
        // The same 0.5 position that left the gun Open now closes it, because the hand moves at
        // speed 1.3 along a unit direction (0.866 and 0.5 are cos 30° and sin 30°).
        latchHand.Input.VelLinearWorld = new Vector3(0f, 0.866f, 0.5f) * 1.3f;
        Frames(1);
        Assert.Equal(Derringer.HingeState.Closed, gun.m_hingeState);
    }

    [Fact]
    public void D2_ReleasedBarrelFallsOpenUnderGravityAndATwistSwingsItShut()
    {
        // The latch is not grabbed, so after the kick-out the barrel is free, and 90 frames of
        // gravity carry it to the 60-degree stop.
        WithLatch(grab: false);
        KickOut();
        Frames(90);
        Assert.Equal(Derringer.HingeState.Open, gun.m_hingeState);
        Assert.Equal(60f, Hinge, 3);

        // An angular velocity of 5 about x, the hinge axis, swings the barrel shut within 30
        // frames, and the frame hand gets the buzz.
        frameHand.Input.VelAngularWorld = new Vector3(5f, 0f, 0f);
        Frames(30);
        Assert.Equal(Derringer.HingeState.Closed, gun.m_hingeState);
        Assert.Contains(FirearmAudioEventType.BreachClose, gun.AudioEvents);
        Assert.Contains(frameHand.Buzzer.Buzz_BeginInteraction, frameHand.Buzzes);
    }

    [Fact]
    public void D2_UnarmedBarrelPushedClosedRestsOpenAtTheClosedStop()
    {
        WithLatch(grab: false);
        // Here the same twist starts before the barrel ever reaches the open stop, and it leaves
        // the barrel Open at 0 rather than Closed.
        frameHand.Input.VelAngularWorld = new Vector3(5f, 0f, 0f);
        KickOut();
        Frames(30);
        Assert.Equal(Derringer.HingeState.Open, gun.m_hingeState);
        Assert.Equal(0f, Hinge, 3);
    }

    [Fact]
    public void D2_AJerkOfTheFrameHandSwingsABarrelThatGravityLeavesAlone()
    {
        gun.transform.rotation = Quaternion.AngleAxis(-90f, Vector3.right);
        WithLatch(grab: false);
        KickOut();
        Frames(10);
        Assert.Equal(0f, Hinge, 3);

        // With the gun pitched -90 degrees about x, gravity left the barrel at 0. A jump of the
        // frame hand from rest to 2 along -z swings it to between 1 and 60 degrees.
        frameHand.Input.VelLinearWorld = new Vector3(0f, 0f, -2f);
        Frames(10);
        Assert.InRange(Hinge, 1f, 60f);
    }

    [Fact]
    public void D2_AHingeOpeningToNegativeValuesFallsOpenAlike()
    {
        // Rolled upside down, with the hinge opening to -60, gravity takes it to -60, which reads
        // as 300.
        gun.transform.rotation = Quaternion.AngleAxis(180f, Vector3.forward);
        gun.HingeValues = new Vector2(0f, -60f);
        WithLatch(grab: false);
        KickOut();
        Frames(90);
        Assert.Equal(300f, Hinge, 3);
    }

    private DerringerBarrelSwitcherHelper Switcher(List<bool> supportsDevice = null)
    {
        // Each per-barrel list gets two entries, and supportsDevice defaults to an empty list.
        return Add<DerringerBarrelSwitcherHelper>(gun.gameObject, s =>
        {
            s.BarrelRecoilProfiles = new List<FVRFireArmRecoilProfile> { new FVRFireArmRecoilProfile(), new FVRFireArmRecoilProfile() };
            s.BarrelStockedRecoilProfiles = new List<FVRFireArmRecoilProfile> { new FVRFireArmRecoilProfile(), new FVRFireArmRecoilProfile() };
            s.BarrelAudioClipSets = new List<FVRFirearmAudioSet> { new FVRFirearmAudioSet(), new FVRFirearmAudioSet() };
            s.AudEvent_SwitchBarrel = new AudioEvent();
            s.BarrelSupportsMuzzleDevice = supportsDevice ?? new List<bool>();
        });
    }

    private void PadPress(float x, float y)
    {
        frameHand.Input.TouchpadAxes = new Vector2(x, y);
        Press(ref frameHand.Input.TouchpadPressed, 1);
    }

    [Fact]
    public void D3_RightPressSwitchesBarrelAndItsSettingsAndOutsideChangesArePickedUp()
    {
        // Once the helper is added, DoesHammerIterateBarrel is off and the gun takes barrel 0's
        // round type, 1.
        DerringerBarrelSwitcherHelper s = Switcher();
        Assert.False(gun.DoesHammerIterateBarrel);
        Assert.Equal((FireArmRoundType)1, gun.RoundType);

        // (0.9, 0.1) is a right press. Barrel 1 becomes current, and the gun takes its round type,
        // recoil profiles and audio set, plays the switch sound instead of the selector event and
        // buzzes once.
        PadPress(0.9f, 0.1f);
        Assert.Equal(1, gun.m_curBarrel);
        Assert.Equal((FireArmRoundType)2, gun.RoundType);
        Assert.Same(s.BarrelRecoilProfiles[1], gun.RecoilProfile);
        Assert.Same(s.BarrelStockedRecoilProfiles[1], gun.RecoilProfileStocked);
        Assert.Same(s.BarrelAudioClipSets[1], gun.AudioClipSet);
        Assert.Equal(new[] { s.AudEvent_SwitchBarrel }, SM.Played);
        Assert.DoesNotContain(FirearmAudioEventType.FireSelector, gun.AudioEvents);
        Assert.Single(frameHand.Buzzes);

        // A barrel index written from outside is picked up on the next frame, with a second buzz.
        gun.m_curBarrel = 0;
        Frames(1);
        Assert.Equal((FireArmRoundType)1, gun.RoundType);
        Assert.Same(s.BarrelRecoilProfiles[0], gun.RecoilProfile);
        Assert.Equal(2, frameHand.Buzzes.Count);

        // With no switch sound, the press plays nothing new and raises the FireSelector audio
        // event instead.
        s.AudEvent_SwitchBarrel = null;
        PadPress(0.9f, 0.1f);
        Assert.Single(SM.Played);
        Assert.Contains(FirearmAudioEventType.FireSelector, gun.AudioEvents);
    }

    [Fact]
    public void D3_ClassicOnlyRightPressesSwitchButStreamlinedAnyPress()
    {
        Switcher();
        // In classic mode a left press, a near-centre press and a diagonal press all leave the
        // barrel unchanged.
        PadPress(-0.9f, 0f);
        PadPress(0.1f, 0f);
        PadPress(0.5f, 0.6f);
        Assert.Equal(0, gun.m_curBarrel);

        frameHand.IsInStreamlinedMode = true;
        PadPress(0f, 0f);
        Assert.Equal(1, gun.m_curBarrel);
    }

    private MuzzleDevice Device(Vector3 position)
    {
        var device = new GameObject("suppressor").AddComponent<MuzzleDevice>();
        device.transform.position = position;
        // The device's own muzzle sits 0.2 ahead of it.
        device.Muzzle = Child("muzzle", device.transform, new Vector3(0f, 0f, 0.2f)).transform;
        gun.MuzzleDevices.Add(device);
        return device;
    }

    [Fact]
    public void D4_NearestDeviceTakesOverTheNearBarrelsMuzzleUntilItGoes()
    {
        Switcher();
        Transform own0 = gun.Barrels[0].MuzzlePoint, own1 = gun.Barrels[1].MuzzlePoint;
        // near is 0.02 from barrel 0's muzzle at (0, 0.03, 0.1) and far is 0.1, so near wins;
        // barrel 1's muzzle, about 0.18 and 0.19 away, keeps its own point.
        MuzzleDevice far = Device(new Vector3(0f, 0.03f, 0.2f));
        MuzzleDevice near = Device(new Vector3(0f, 0.05f, 0.1f));
        Frames(1);
        Assert.Same(near.Muzzle, gun.Barrels[0].MuzzlePoint);
        Assert.Same(own1, gun.Barrels[1].MuzzlePoint);

        // Destroying the devices passes the muzzle to the next nearest one and finally back to the
        // barrel's own point.
        Object.Destroy(near.gameObject);
        Frames(1);
        Assert.Same(far.Muzzle, gun.Barrels[0].MuzzlePoint);
        Object.Destroy(far.gameObject);
        Frames(1);
        Assert.Same(own0, gun.Barrels[0].MuzzlePoint);
    }

    [Fact]
    public void D4_BarrelThatTakesNoDeviceKeepsItsMuzzleAndDestroyRestoresAll()
    {
        DerringerBarrelSwitcherHelper s = Switcher(new List<bool> { false });
        Transform own0 = gun.Barrels[0].MuzzlePoint, own1 = gun.Barrels[1].MuzzlePoint;
        // The device is 0.08 from both muzzles, so only the false entry for barrel 0 decides;
        // barrel 1, past the end of the one-entry list, takes the device.
        MuzzleDevice device = Device(new Vector3(0f, -0.05f, 0.1f));
        Frames(1);
        Assert.Same(own0, gun.Barrels[0].MuzzlePoint);
        Assert.Same(device.Muzzle, gun.Barrels[1].MuzzlePoint);

        // No frame runs before the check, so the muzzles are restored during Destroy itself.
        Object.Destroy(s);
        Assert.Same(own1, gun.Barrels[1].MuzzlePoint);
    }
}

public class FlaregunTests : Rig
{
    private readonly FVRViveHand mainHand;
    private readonly FVRViveHand offHand;
    private readonly Flaregun gun;
    private readonly FlaregunBarrelHandle handle;

    public FlaregunTests()
    {
        mainHand = Hand();
        offHand = Hand();
        gun = new GameObject("flaregun").AddComponent<Flaregun>();
        gun.Hinge = Child("hinge", gun.transform, Vector3.zero).transform;
        gun.Chamber = Child("chamber", gun.Hinge, Vector3.zero).AddComponent<FVRFireArmChamber>();
        gun.Chamber.IsAccessible = true;
        // The handle sits 0.15 ahead of the hinge, and the main hand starts 0.1 behind it.
        handle = Child("handle", gun.Hinge, new Vector3(0f, 0f, 0.15f)).AddComponent<FlaregunBarrelHandle>();
        mainHand.Input.Pos = new Vector3(0f, 0f, -0.1f);
        gun.BeginInteraction(mainHand);
    }

    private float Hinge { get { return gun.Hinge.localEulerAngles.x; } }

    /// <summary>The off hand tilted by degrees below the main hand's forward.</summary>
    private void Tilt(float degrees)
    {
        offHand.Input.Pos = mainHand.Input.Pos + Quaternion.AngleAxis(degrees, Vector3.right) * new Vector3(0f, 0f, 0.25f);
        Frames(1);
    }

    /// <summary>The off hand on the barrel's arc, degrees open from closed.</summary>
    private void Arc(float degrees)
    {
        offHand.Input.Pos = Quaternion.AngleAxis(degrees, Vector3.right) * new Vector3(0f, 0f, 0.15f);
        Frames(1);
    }

    [Fact]
    public void F1_TiltUnlatchesThenTheHingeFollowsTheHandArmsAndSnapsShut()
    {
        // The chamber was set accessible above, yet it reads inaccessible here with the gun
        // latched.
        Assert.False(gun.CanUnlatch || gun.Chamber.IsAccessible);
        handle.BeginInteraction(offHand);
        Tilt(0f);
        // 3 degrees of tilt leaves the gun latched and 5 opens it, so the unlatch angle lies
        // between them.
        Tilt(3f);
        Assert.Equal(Flaregun.HingeState.Closed, gun.m_hingeState);
        Tilt(5f);
        Assert.Equal(Flaregun.HingeState.Open, gun.m_hingeState);
        Assert.True(gun.Chamber.IsAccessible);
        Assert.Single(offHand.Buzzes);

        // Just after unlatching, moving the hand back to 3 degrees does not close the barrel.
        Arc(3f);
        Assert.Equal(Flaregun.HingeState.Open, gun.m_hingeState);
        Arc(30f);
        // 30 of 60 degrees is a lerp of 0.5, and the handle's FunctionalityEnabled is off while
        // the barrel swings.
        Assert.Equal(30f, Hinge, 3);
        Assert.Equal(0.5f, gun.m_hingeLerp, 3);
        Assert.False(handle.FunctionalityEnabled);
        // The hinge stops at 60 when the hand goes past it.
        Arc(90f);
        Assert.Equal(60f, Hinge, 3);

        // After the barrel has swung out, returning to 3 degrees snaps it shut; the main hand
        // buzzes once and the off hand a second time.
        Arc(3f);
        Assert.Equal(Flaregun.HingeState.Closed, gun.m_hingeState);
        Assert.False(gun.Chamber.IsAccessible);
        Assert.Equal(0f, Hinge, 3);
        Assert.Single(mainHand.Buzzes);
        Assert.Equal(2, offHand.Buzzes.Count);
    }

    [Fact]
    public void F1_ClosingStateGoesBackToOpen()
    {
        handle.BeginInteraction(offHand);
        Arc(0f);
        // A Closing state written from outside returns to Open on the next frame, with the chamber
        // accessible again.
        gun.m_hingeState = Flaregun.HingeState.Closing;
        Arc(0f);
        Assert.Equal(Flaregun.HingeState.Open, gun.m_hingeState);
        Assert.True(gun.Chamber.IsAccessible);
    }

    [Fact]
    public void F2_ReleasedKinematicBarrelSwingsOpenUnderGravityAndAFlickLatchesIt()
    {
        handle.UseKinematicPhysics = true;
        gun.m_hingeState = Flaregun.HingeState.Open;
        // With the handle kinematic and released, 90 frames of gravity reach 60 and a lerp of 1; a
        // flick of 5 about x then latches it.
        Frames(90);
        Assert.Equal(60f, Hinge, 3);
        Assert.Equal(1f, gun.m_hingeLerp, 3);

        mainHand.Input.VelAngularWorld = new Vector3(5f, 0f, 0f);
        Frames(30);
        Assert.Equal(Flaregun.HingeState.Closed, gun.m_hingeState);
        Assert.False(gun.Chamber.IsAccessible);
        Assert.Single(mainHand.Buzzes);
    }

    [Fact]
    public void F2_AHingeOpeningToNegativeRotOutFallsOpenAlike()
    {
        // Upside down with a negative RotOut, the hinge falls to -60, which reads 300.
        gun.transform.rotation = Quaternion.AngleAxis(180f, Vector3.forward);
        gun.RotOut = -60f;
        handle.UseKinematicPhysics = true;
        gun.m_hingeState = Flaregun.HingeState.Open;
        Frames(90);
        Assert.Equal(300f, Hinge, 3);
    }

    [Fact]
    public void F2_ABarrelLetGoWhileTheMainHandMovesSteadilyGetsNoKick()
    {
        handle.UseKinematicPhysics = true;
        // With gravity off, only hand motion could move the released barrel; a steady main-hand
        // velocity of 2 upward leaves it at 30.
        handle.GravityStrength = 0f;
        gun.m_hingeState = Flaregun.HingeState.Open;
        handle.BeginInteraction(offHand);
        mainHand.Input.VelLinearWorld = new Vector3(0f, 2f, 0f);
        Arc(30f);
        handle.EndInteraction(offHand);
        Frames(1);
        Assert.Equal(30f, Hinge, 3);
    }
}
