/*
 * Tests the trench whistle held at the player's mouth. A blow close enough plays its sound, buzzes
 * the hand, reports a sound event, gives QuadDamage to the player and chosen live sosigs, and
 * spawns powerup-cloud copies, then a cooldown follows. The constructor sets up a player head 1.7
 * high, a cloud template listed in PUM, and three sosigs that differ in IFF and life so each
 * filter mode can be told apart.
 */
using System.Linq;
using FistVR;
using UnityEngine;
using Xunit;

public class WhistleTests : Rig
{
    /// <summary>
    /// Layer given to the cloud template and used as the overlap mask when counting spawned clouds.
    /// </summary>
    private const int CloudLayer = 8;
    private readonly FVRViveHand hand;
    private readonly FVRPlayerBody player;
    private readonly TrenchWhistle whistle;
    /// <summary>
    /// Sosig 0 is alive with IFF 0, sosig 1 alive with IFF 1, sosig 2 dead with IFF 0; each has two
    /// linked bodies.
    /// </summary>
    private readonly Sosig[] sosigs = new Sosig[3];

    public WhistleTests()
    {
        hand = Hand();
        player = new GameObject("player").AddComponent<FVRPlayerBody>();
        player.Head = Child("head", player.transform, new Vector3(0f, 1.7f, 0f)).transform;
        player.PlayerEntities.Add(player.gameObject.AddComponent<AIEntity>());
        GM.CurrentPlayerBody = player;
        GM.CurrentSceneSettings = new GameObject("scene").AddComponent<FVRSceneSettings>();

        var cloud = new GameObject("cloud") { layer = CloudLayer };
        // 100 below, so the template itself never falls within the 20-unit overlap around the
        // whistle.
        cloud.transform.position = new Vector3(0f, -100f, 0f);
        cloud.AddComponent<SphereCollider>().isTrigger = true;
        cloud.AddComponent<PowerUp_Cloud>();
        new GameObject("pum").AddComponent<PUM>().PowerupCloud.Add(cloud);

        var go = new GameObject("whistle");
        // 0.15 in front of the head at head height, inside the mouth zone; 0.25 in the last test
        // is outside it.
        go.transform.position = new Vector3(0f, 1.7f, 0.15f);
        go.AddComponent<FVRPhysicalObject>().BeginInteraction(hand);
        whistle = go.AddComponent<TrenchWhistle>();
        whistle.WhistleAudioEvent = new AudioEvent();

        for (int i = 0; i < 3; i++)
        {
            sosigs[i] = new GameObject("sosig").AddComponent<Sosig>();
            sosigs[i].transform.position = new Vector3(3f * i, 0f, 5f);
            sosigs[i].IFF = i == 1 ? 1 : 0;
            sosigs[i].BodyState = i == 2 ? Sosig.SosigBodyState.Dead : Sosig.SosigBodyState.InControl;
            for (int j = 0; j < 2; j++)
            {
                GameObject link = Child("link", sosigs[i].transform, new Vector3(0f, j, 0f));
                link.AddComponent<Rigidbody>();
                link.AddComponent<SphereCollider>().radius = 0.1f;
                link.AddComponent<SosigLink>().S = sosigs[i];
            }
        }
    }

    /// <summary>
    /// The trigger is released for framesBefore frames and then pressed for one, giving a fresh
    /// press; framesBefore also sets how much time passes before the blow.
    /// </summary>
    private void Blow(int framesBefore = 1)
    {
        hand.Input.TriggerPressed = false;
        Frames(framesBefore);
        hand.Input.TriggerPressed = true;
        Frames(1);
    }

    private static bool Buffed(Sosig s) { return s.Powers.SequenceEqual(new[] { PowerupType.QuadDamage }); }

    [Fact]
    public void W1_BlownAtTheMouthItAlertsBuffsAlliesAndPuffsThenCoolsDown()
    {
        Frames(2);
        Assert.Equal(new[] { hand.Buzzer.Buzz_OnHoverInventorySlot }, hand.Buzzes);
        Blow();
        Assert.Equal(new[] { whistle.WhistleAudioEvent }, SM.Played);
        Assert.Equal(hand.Buzzer.Buzz_GunShot, hand.Buzzes.Last());
        var sound = GM.CurrentSceneSettings.Sounds.Single();
        // The sound event is compared as one tuple: 80, 50, the whistle position, 0 and the
        // player's first entity.
        Assert.Equal((80f, 50f, whistle.transform.position, 0, player.PlayerEntities[0]), sound);
        Assert.Equal(new[] { PowerupType.QuadDamage }, player.Powers);
        // The default filter buffs only sosig 0: sosig 1 has another IFF and sosig 2 is dead.
        Assert.True(Buffed(sosigs[0]));
        Assert.Empty(sosigs[1].Powers);
        Assert.Empty(sosigs[2].Powers);
        // Two cloud copies lie within 20 of the whistle, and neither keeps the PowerUp_Cloud
        // component.
        Collider[] clouds = Physics.OverlapSphere(whistle.transform.position, 20f, 1 << CloudLayer, QueryTriggerInteraction.Collide);
        Assert.Equal(2, clouds.Length);
        Assert.All(clouds, c => Assert.True(c.name == "cloud(Clone)" && c.GetComponent<PowerUp_Cloud>() == null));

        // The second blow, 46 frames after the first, is refused by the cooldown; the third, 137
        // frames after, counts.
        Blow(45);
        Assert.Single(player.Powers);
        Blow(90);
        Assert.Equal(2, player.Powers.Count);
    }

    [Fact]
    public void W1_CustomIffAndAllSosigsPickTheLiveSosigsTheyName()
    {
        // With CustomIFF 1, only sosig 1 is buffed.
        whistle.AlliedFilterMode = TrenchWhistle.IFFFilterMode.CustomIFF;
        whistle.CustomIFF = 1;
        Blow();
        Assert.Empty(sosigs[0].Powers);
        Assert.True(Buffed(sosigs[1]));

        whistle.AlliedFilterMode = TrenchWhistle.IFFFilterMode.AllSosigs;
        // AllSosigs buffs both living sosigs, so sosig 1 now has two powers; the dead one still
        // has none.
        Blow(140);
        Assert.True(Buffed(sosigs[0]));
        Assert.Equal(2, sosigs[1].Powers.Count);
        Assert.Empty(sosigs[2].Powers);
    }

    [Fact]
    public void W1_NothingOutsideTheMouthZoneAndDisablingResetsCooldown()
    {
        // At 0.25 the whistle is outside the zone: no buzz and no buff.
        whistle.transform.position = new Vector3(0f, 1.7f, 0.25f);
        Blow();
        Assert.Empty(hand.Buzzes);
        Assert.Empty(player.Powers);

        whistle.transform.position = new Vector3(0f, 1.7f, 0.15f);
        Blow();
        // Turning the whistle off and on clears the cooldown, so a blow one frame later still
        // counts; the test expects two hover buzzes in total.
        whistle.gameObject.SetActive(false);
        whistle.gameObject.SetActive(true);
        Blow();
        Assert.Equal(2, player.Powers.Count);
        Assert.Equal(2, hand.Buzzes.Count(b => b == hand.Buzzer.Buzz_OnHoverInventorySlot));
    }
}
