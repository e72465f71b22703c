/*
 * Checks two storage components by their effect on plain physical objects. The rack tests put a
 * trigger volume at the rack origin and a solid body collider 2 units below it. Held or loose
 * items move in and out, and the tests read kinematic state, ignored collision pairs, hover
 * geometry, buzzes and the sounds logged in SM.Played. The vault-fixer test fills quick-belt slots
 * after the area exists and reads the area's non-public slot dictionary by reflection.
 */
using System.Collections;
using FistVR;
using OpenScripts2;
using UnityEngine;
using Xunit;

public class RackTests : Rig
{
    private readonly FVRViveHand hand;
    private readonly GameObject rack;
    private readonly ITR2Rack volume;
    private readonly Collider body;

    /// <summary>
    /// The hover object and both sounds are set before Awake through Add; one frame then passes
    /// before any item appears.
    /// </summary>
    public RackTests()
    {
        hand = Hand();
        rack = new GameObject("rack");
        body = Child("body", rack.transform, new Vector3(0f, -2f, 0f)).AddComponent<SphereCollider>();
        GameObject trigger = Child("volume", rack.transform, Vector3.zero);
        trigger.AddComponent<SphereCollider>().isTrigger = true;
        volume = Add<ITR2Rack>(trigger, r =>
        {
            r.HoverGeo = Child("hover", rack.transform, Vector3.zero);
            r.lockSound = new AudioEvent();
            r.grabSound = new AudioEvent();
        });
        Frames(1);
    }

    /// <summary>
    /// Each item starts moving forward, so a zeroed velocity after pinning can be seen. One frame
    /// runs before returning so the volume has seen the item.
    /// </summary>
    private FVRPhysicalObject Item(Vector3 position, bool held)
    {
        var go = new GameObject("item");
        go.transform.position = position;
        Rigidbody rb = go.AddComponent<Rigidbody>();
        rb.velocity = Vector3.forward;
        go.AddComponent<SphereCollider>().radius = 0.05f;
        var item = go.AddComponent<FVRPhysicalObject>();
        if (held) item.BeginInteraction(hand);
        Frames(1);
        return item;
    }

    /// <summary>
    /// True when physics skips collisions between the collider and the item's collider.
    /// </summary>
    private bool Ignores(Collider a, FVRPhysicalObject b) { return Physics.GetIgnoreCollision(a, b.GetComponent<Collider>()); }

    [Fact]
    public void R1_ReleasedItemIsPinnedFollowsTheRackAndIsFreedByAGrab()
    {
        Assert.False(volume.HoverGeo.activeSelf);
        // The held item moves from x=3 into the volume at x=0.2, which turns on the hover geometry
        // and gives exactly one hover buzz.
        FVRPhysicalObject item = Item(new Vector3(3f, 0f, 0f), held: true);
        item.transform.position = new Vector3(0.2f, 0f, 0f);
        Frames(1);
        Assert.True(volume.HoverGeo.activeSelf);
        Assert.Equal(new[] { hand.Buzzer.Buzz_OnHoverInventorySlot }, hand.Buzzes);

        // Releasing inside pins the item: kinematic and locked, velocity zero, no collision with
        // the rack body, one lock sound, hover off.
        item.EndInteraction(hand);
        Frames(1);
        Assert.True(item.RootRigidbody.isKinematic && item.IsKinematicLocked);
        Assert.Equal(0f, item.RootRigidbody.velocity.magnitude);
        Assert.True(Ignores(body, item));
        Assert.Equal(new[] { volume.lockSound }, SM.Played);
        Assert.False(volume.HoverGeo.activeSelf);

        // Moving the rack 1 along z carries the item from (0.2,0,0) to (0.2,0,1), keeping its
        // offset.
        rack.transform.position = new Vector3(0f, 0f, 1f);
        Frames(1);
        Assert.Equal(0f, Vector3.Distance(new Vector3(0.2f, 0f, 1f), item.transform.position), 4);

        // Grabbing frees the item, restores body collisions and plays the grab sound; hover is on
        // again because the held item is still inside.
        item.BeginInteraction(hand);
        Frames(1);
        Assert.False(item.RootRigidbody.isKinematic || item.IsKinematicLocked);
        Assert.False(Ignores(body, item));
        Assert.Equal(new[] { volume.lockSound, volume.grabSound }, SM.Played);
        Assert.True(volume.HoverGeo.activeSelf);

        // Carried out to x=3, hover goes off, and a release there leaves the item dynamic.
        item.transform.position = new Vector3(3f, 0f, 0f);
        Frames(1);
        Assert.False(volume.HoverGeo.activeSelf);
        item.EndInteraction(hand);
        Frames(1);
        Assert.False(item.RootRigidbody.isKinematic);
    }

    [Fact]
    public void R1_UnheldItemsArePinnedAndIgnoreEachOtherUntilDestroyedOrTheRackGoes()
    {
        // Loose items that appear inside are pinned at once. They ignore each other but not the
        // trigger volume.
        FVRPhysicalObject first = Item(new Vector3(0.1f, 0f, 0f), held: false);
        FVRPhysicalObject second = Item(new Vector3(-0.1f, 0f, 0f), held: false);
        Assert.True(first.RootRigidbody.isKinematic && second.RootRigidbody.isKinematic);
        Assert.True(Ignores(second.GetComponent<Collider>(), first));
        Assert.False(Ignores(volume.GetComponent<Collider>(), first));

        // The first item is destroyed and the second deactivated before the rack moves 5 along z.
        // After reactivation the second is still at its old spot, so it is no longer carried.
        Object.Destroy(first.gameObject);
        second.gameObject.SetActive(false);
        Frames(1);
        rack.transform.position = new Vector3(0f, 0f, 5f);
        second.gameObject.SetActive(true);
        Frames(1);
        Assert.Equal(new Vector3(-0.1f, 0f, 0f), second.transform.position);

        // The third item sits inside the moved volume and is pinned. Destroying the rack frees it
        // with no frame stepped.
        FVRPhysicalObject third = Item(new Vector3(0f, 0f, 5.1f), held: false);
        Object.Destroy(rack);
        Assert.False(third.RootRigidbody.isKinematic || third.IsKinematicLocked);
        // One lock sound per pinned item, then a single grab sound.
        Assert.Equal(new[] { volume.lockSound, volume.lockSound, volume.lockSound, volume.grabSound }, SM.Played);
    }
}

public class VaultFixerTests : Rig
{
    /// <summary>
    /// Each stored object starts moving upward, so a snap that zeroes velocity can be seen.
    /// </summary>
    private FVRPhysicalObject Stored(Vector3 position)
    {
        var go = new GameObject("stored");
        go.transform.position = position;
        go.AddComponent<Rigidbody>().velocity = Vector3.up;
        return go.AddComponent<FVRPhysicalObject>();
    }

    [Fact]
    public void R2_SlotsHoldingObjectsWithEmptyEntriesAreFilledAndSnapped()
    {
        var area = new GameObject("area");
        var slots = new FVRQuickBeltSlot[3];
        for (int i = 0; i < 3; i++) slots[i] = Child("slot", area.transform, new Vector3(i, 1f, 0f)).AddComponent<FVRQuickBeltSlot>();
        FVRPhysicalObject kept = Stored(Vector3.zero);
        // kept sits in slot 2 before the area and fixer are added; moved replaces it afterwards,
        // and slots 0 and 1 are filled last with objects 5 units away.
        slots[2].CurObject = kept;
        area.AddComponent<QuickBeltArea>();
        area.AddComponent<QuickBeltAreaVaultFixer>();
        var moved = Stored(new Vector3(5f, 0f, 0f));
        slots[2].CurObject = moved;
        for (int i = 0; i < 2; i++) slots[i].CurObject = Stored(new Vector3(-5f, 0f, 0f));
        Frames(1);

        IDictionary entries = Field<IDictionary>(area.GetComponent<QuickBeltArea>(), "_subQBSlotsDictionary");
        for (int i = 0; i < 2; i++)
        {
            // Slots 0 and 1 gain entries for their objects, which are moved onto their slot and
            // stopped.
            Assert.Same(slots[i].CurObject, entries[slots[i]]);
            Assert.Equal(0f, Vector3.Distance(slots[i].transform.position, slots[i].CurObject.transform.position), 4);
            Assert.Equal(0f, slots[i].CurObject.RootRigidbody.velocity.magnitude);
        }
        // Slot 2 keeps its earlier entry for kept; moved is neither recorded nor moved.
        Assert.Same(kept, entries[slots[2]]);
        Assert.Equal(new Vector3(5f, 0f, 0f), moved.transform.position);

        // The copy keeps the exact name, with no "(Clone)" suffix.
        GameObject copy = Object.Instantiate(area, Vector3.zero, Quaternion.identity);
        Assert.Equal("area", copy.name);
    }
}
