// The start: does the host's part for each of the nine components on stand-in objects, runs a few
// frames at 90 a second with a little scripted hand input, and prints what each one did.
using System;
using FistVR;
using OpenScripts2;
using UnityEngine;

// Handgun held in streamlined mode, with the helper, a slide-lock lever and a decocker.
FVRViveHand hand = NewHand(true);
Handgun gun = new GameObject("handgun").AddComponent<Handgun>();
gun.Slide = gun.gameObject.AddComponent<HandgunSlide>();
gun.Hammer = Child("hammer", gun.transform, Vector3.zero).transform;
gun.HasSafety = gun.HasSafetyControl = gun.HasSlideReleaseControl = true;
var lever = Child("lever", gun.transform, Vector3.zero).AddComponent<AdvancedHandgunSlideControl>();
lever.TextRoot = Child("text", lever.transform, Vector3.zero);
lever.TextField = lever.TextRoot.AddComponent<TextMesh>();
gun.gameObject.AddComponent<AdvancedHandgunHelper>();
var decocker = gun.gameObject.AddComponent<StreamlineDecocker>();
decocker.Handgun = gun;
decocker.Decocker = Child("decocker", gun.transform, Vector3.zero).transform;
decocker.DecockerPressed = 0.01f;
gun.BeginInteraction(hand);

// A tap: the touchpad is down for two frames and up for one, so TouchpadDown is true only in the
// first frame and TouchpadUp only in the last.
Hold(ref hand.Input.TouchpadPressed, 1);
// Read after the tap and before the trigger moves, so the printed angle is the hammer pose the tap
// left.
float cockedHammer = gun.Hammer.localEulerAngles.x;
// 0.31 is under both the handgun's reset threshold of 0.4 and its break threshold of 0.85. Its own
// FVRUpdate therefore takes this as a released trigger and never calls ReleaseSeer here. With the
// hammer uncocked it sets m_hammerDALerp to 0.31 / 0.85, about 0.36. ShotsFired counts ReleaseSeer
// calls made by other components.
hand.Input.TriggerFloat = 0.31f;
Frames(3);
// At 0.1, under the 0.4 reset threshold, the handgun's update sets HasTriggerReset and
// m_isSeerReady again.
hand.Input.TriggerFloat = 0.1f;
Frames(1);
Console.WriteLine($"AdvancedHandgunHelper: a stick tap cocked the hammer (posed at {cockedHammer:F1}), a 0.31 pull fired {gun.ShotsFired} shot and letting go reset the trigger");
// 36 frames plus the extra pressed one make 37 frames of 1/90 s, about 0.41 s with B/Y down. The
// handgun's update engages the slide lock only in a frame where IsSlideLockHeldDown is set, and
// clears that flag in the same frame.
Hold(ref hand.Input.BYButtonPressed, 36);
Console.WriteLine($"AdvancedHandgunSlideControl: a 0.4 s B/Y hold engaged the slide lock: {gun.IsSLideLockMechanismEngaged}, showing \"{lever.TextField.text}\"");
// The hammer is cocked again so that the A/X frame has a cocked hammer to act on.
gun.CockHammer(true);
// HandInput keeps no edge flags for A/X, so the button counts as pressed for as long as this field
// stays true; it is cleared after the print.
hand.Input.AXButtonPressed = true;
Frames(1);
Console.WriteLine($"StreamlineDecocker: A/X decocked the hammer (hammer at {gun.Hammer.localEulerAngles.x:F1}) and posed the decocker at {decocker.Decocker.localPosition.x:F2} while pressed");
hand.Input.AXButtonPressed = false;

// Derringer with two barrels, held by one hand; the other hand works the latch.
FVRViveHand latchHand = NewHand(false);
Derringer derringer = new GameObject("derringer").AddComponent<Derringer>();
derringer.Hinge = Child("hinge", derringer.transform, Vector3.zero).transform;
derringer.HingeValues = new Vector2(0f, 60f);
for (int i = 0; i < 2; i++)
{
    // Both chambers are children of the hinge, so they swing with it.
    var chamber = Child("chamber", derringer.Hinge, Vector3.zero).AddComponent<FVRFireArmChamber>();
    // Each chamber starts with a fired case, full and spent, so opening the barrels has something
    // to eject.
    chamber.IsFull = chamber.IsSpent = true;
    // FireArmRoundType declares no members, so the casts give the two barrels the distinct values
    // 0 and 1, printed later as integers.
    chamber.RoundType = (FireArmRoundType)i;
    // Muzzles at local y 0.1 - 0.2 * i: 0.1 for barrel 0 and -0.1 for barrel 1, both 0.1 forward
    // on the hinge.
    derringer.Barrels.Add(new Derringer.DerringerBarrel { Chamber = chamber, MuzzlePoint = Child("muzzle", derringer.Hinge, new Vector3(0f, 0.1f - 0.2f * i, 0.1f)).transform });
}
var latch = Child("latch", derringer.Hinge, new Vector3(0f, 0f, 0.1f)).AddComponent<DerringerBarrelLatch>();
var switcher = derringer.gameObject.AddComponent<DerringerBarrelSwitcherHelper>();
FVRViveHand frameHand = NewHand(false);
derringer.BeginInteraction(frameHand);
latch.BeginInteraction(latchHand);
// Rotating the latch point (0, 0, 0.1) by 60 degrees about X gives open at about (0, -0.087,
// 0.05); closed is the unrotated point.
Vector3 open = Quaternion.AngleAxis(60f, Vector3.right) * new Vector3(0f, 0f, 0.1f), closed = new Vector3(0f, 0f, 0.1f);
latchHand.Input.Pos = closed;
// The public state field is set directly, with the hand at the closed point, so the first frame
// starts from KickOut rather than Closed.
derringer.m_hingeState = Derringer.HingeState.KickOut;
Frames(1);
// 30 percent of the way from open to closed: about (0, -0.061, 0.065).
latchHand.Input.Pos = open + (closed - open) * 0.3f;
Frames(1);
float opened = derringer.Hinge.localEulerAngles.x;
// 80 percent of the way back: about (0, -0.017, 0.09).
latchHand.Input.Pos = open + (closed - open) * 0.8f;
Frames(1);
Console.WriteLine($"DerringerBarrelLatch: the latch hand swung the barrels open to {opened:F0} degrees, ejected the spent cases ({!derringer.Barrels[0].Chamber.IsFull}) and snapped them {derringer.m_hingeState}");
var suppressor = new GameObject("suppressor").AddComponent<MuzzleDevice>();
// With no rotation on the suppressor, its muzzle child sits at world (0, 0.12, 0.3).
suppressor.transform.position = new Vector3(0f, 0.12f, 0.1f);
suppressor.Muzzle = Child("muzzle", suppressor.transform, new Vector3(0f, 0f, 0.2f)).transform;
derringer.MuzzleDevices.Add(suppressor);
// Stick pushed fully right, (1, 0), on the hand holding the derringer frame, for the tap below.
frameHand.Input.TouchpadAxes = Vector2.right;
Hold(ref frameHand.Input.TouchpadPressed, 1);
Console.WriteLine($"DerringerBarrelSwitcherHelper: a right touchpad press moved to barrel {derringer.m_curBarrel} (round type {(int)derringer.RoundType}); the suppressor took over barrel 0's muzzle: {derringer.Barrels[0].MuzzlePoint == suppressor.Muzzle}");

// Flare gun held by one hand; the other hand grabs the barrel handle.
FVRViveHand mainHand = NewHand(false), offHand = NewHand(false);
Flaregun flaregun = new GameObject("flaregun").AddComponent<Flaregun>();
flaregun.Hinge = Child("hinge", flaregun.transform, Vector3.zero).transform;
var handle = Child("handle", flaregun.Hinge, new Vector3(0f, 0f, 0.15f)).AddComponent<FlaregunBarrelHandle>();
// The main hand stands 0.1 behind the gun's origin; the first loop places the off hand relative to
// it.
mainHand.Input.Pos = new Vector3(0f, 0f, -0.1f);
flaregun.BeginInteraction(mainHand);
handle.BeginInteraction(offHand);
foreach (float tilt in new[] { 0f, 5f })
{
    // The off hand is 0.25 ahead of the main hand, tilted about X. At 0 degrees it sits at (0, 0,
    // 0.15), right on the handle; at 5 degrees it is at about (0, -0.022, 0.149).
    offHand.Input.Pos = mainHand.Input.Pos + Quaternion.AngleAxis(tilt, Vector3.right) * new Vector3(0f, 0f, 0.25f);
    Frames(1);
}
Flaregun.HingeState unlatched = flaregun.m_hingeState;
foreach (float arc in new[] { 30f, 3f })
{
    // The hand now circles the gun's origin at the handle's 0.15 radius: about (0, -0.075, 0.13)
    // at 30 degrees and (0, -0.008, 0.150) at 3 degrees.
    offHand.Input.Pos = Quaternion.AngleAxis(arc, Vector3.right) * new Vector3(0f, 0f, 0.15f);
    Frames(1);
}
Console.WriteLine($"FlaregunBarrelHandle: a 5 degree tilt of the handle left it {unlatched}, swung to 30 degrees and back to 3 it is {flaregun.m_hingeState}");

// Rack with a trigger volume; an item is carried in and let go.
GameObject rackRoot = new GameObject("rack");
GameObject volume = Child("volume", rackRoot.transform, Vector3.zero);
// As a trigger, the volume lets the item pass through, and the physics step reports the overlap as
// trigger messages.
volume.AddComponent<SphereCollider>().isTrigger = true;
var rack = volume.AddComponent<ITR2Rack>();
GameObject itemObject = new GameObject("item");
// The Rigidbody is added before FVRPhysicalObject, whose Awake takes it as RootRigidbody; in the
// other order RootRigidbody would be null and the kinematic reads below would fail.
itemObject.AddComponent<Rigidbody>();
itemObject.AddComponent<SphereCollider>().radius = 0.05f;
var item = itemObject.AddComponent<FVRPhysicalObject>();
item.BeginInteraction(hand);
// The item is moved while held, 0.2 from the volume's centre, and one frame runs before the
// release.
item.transform.position = new Vector3(0.2f, 0f, 0f);
Frames(1);
item.EndInteraction(hand);
Frames(1);
bool pinned = item.RootRigidbody.isKinematic;
// The rack moves 1 m along Z; the item's position after the next frame shows whether it went
// along.
rackRoot.transform.position = new Vector3(0f, 0f, 1f);
Frames(1);
Vector3 carried = item.transform.position;
item.BeginInteraction(hand);
Frames(1);
Console.WriteLine($"ITR2Rack: the item let go inside was pinned ({pinned}), carried to {carried} when the rack moved 1 m, and freed by a grab ({!item.RootRigidbody.isKinematic})");

// A quick-belt area loaded from a vault: its slots hold objects the area has not recorded.
GameObject areaPrefab = new GameObject("QuickBeltArea");
// The slot sits 1 m above the area, so in the copy placed at (2, 0, 0) it is at world (2, 1, 0).
Child("slot", areaPrefab.transform, new Vector3(0f, 1f, 0f)).AddComponent<FVRQuickBeltSlot>();
areaPrefab.AddComponent<QuickBeltArea>();
areaPrefab.AddComponent<QuickBeltAreaVaultFixer>();
// Copying wakes the copy's components, so the QuickBeltArea records each sub-slot with what it
// holds at that moment, which here is nothing.
GameObject area = UnityEngine.Object.Instantiate(areaPrefab, new Vector3(2f, 0f, 0f), Quaternion.identity);
var slot = area.transform.GetComponentInChildren<FVRQuickBeltSlot>();
// The object arrives after that Awake, so the area's dictionary still pairs this slot with null.
slot.CurObject = new GameObject("magazine").AddComponent<FVRPhysicalObject>();
Frames(1);
Console.WriteLine($"QuickBeltAreaVaultFixer: the copy is named \"{area.name}\" and its slot's object was recorded and snapped to {slot.CurObject.transform.position}");

// A whistle held at the mouth, an allied sosig nearby.
FVRPlayerBody player = new GameObject("player").AddComponent<FVRPlayerBody>();
player.Head = Child("head", player.transform, new Vector3(0f, 1.7f, 0f)).transform;
GM.CurrentPlayerBody = player;
GM.CurrentSceneSettings = new GameObject("scene").AddComponent<FVRSceneSettings>();
// Neither IFF is set, so the player and this sosig both have IFF 0.
Sosig ally = new GameObject("sosig").AddComponent<Sosig>();
GameObject link = Child("torso", ally.transform, new Vector3(0f, 1f, 5f));
link.AddComponent<Rigidbody>();
link.AddComponent<SphereCollider>();
link.AddComponent<SosigLink>().S = ally;
// The whistle sits 0.15 in front of the 1.7 m head.
var whistleObject = Child("whistle", player.Head, new Vector3(0f, 0f, 0.15f)).AddComponent<FVRPhysicalObject>();
whistleObject.gameObject.AddComponent<TrenchWhistle>();
FVRViveHand whistleHand = NewHand(false);
whistleObject.BeginInteraction(whistleHand);
// Zero extra frames: the trigger is down for one frame, with TriggerDown true in it, then up for
// one.
Hold(ref whistleHand.Input.TriggerPressed, 0);
Console.WriteLine($"TrenchWhistle: blown at the mouth, it alerted {GM.CurrentSceneSettings.Sounds.Count} listener event, gave the player {string.Join(",", player.Powers)} and the allied sosig {string.Join(",", ally.Powers)}");

// Each step runs one engine frame of 1/90 s, about 0.0111 s.
static void Frames(int count)
{
    for (int i = 0; i < count; i++) Host.Frame(1f / 90f);
}

// Holds the button for frames + 1 frames: the Down frame plus that many more. It then releases the
// button for one frame so the Up edge is seen. The ref parameter lets any HandInput flag be
// driven.
static void Hold(ref bool button, int frames)
{
    button = true;
    Frames(frames + 1);
    button = false;
    Frames(1);
}

static FVRViveHand NewHand(bool streamlined)
{
    FVRViveHand hand = new GameObject("hand").AddComponent<FVRViveHand>();
    hand.IsInStreamlinedMode = streamlined;
    return hand;
}

static GameObject Child(string name, Transform parent, Vector3 localPosition)
{
    var go = new GameObject(name);
    // The parent is set first, so the following localPosition is an offset from the parent.
    go.transform.parent = parent;
    go.transform.localPosition = localPosition;
    return go;
}
