/*
 * Turns a held object into a whistle: each frame Update measures how far the whistle tip is from
 * the player's head, and while the tip is close and no cooldown is running, a trigger press calls
 * BlowWhistle. BlowWhistle plays sound and haptics, can alert AI through a perceivable sound,
 * buffs the player, and calls BuffNearbyAlliedSosigs to buff sosigs whose IFF passes the chosen
 * filter. SpawnBurstCloud places a purely visual power-up cloud at the whistle and at each buffed
 * sosig. The mouth-zone flag and cooldown timer are shared between Update and BlowWhistle, and
 * OnDisable resets both.
 */
using System.Collections.Generic;
using FistVR;
using UnityEngine;

/// <summary>
/// A whistle that, when blown at the mouth, buffs the player with power-ups and buffs nearby allied sosigs.
/// </summary>
public class TrenchWhistle : MonoBehaviour
{
    /// <summary>
    /// Read only in BuffNearbyAlliedSosigs: MatchPlayerIFF compares each sosig with the player's
    /// current IFF, CustomIFF compares with the CustomIFF field, and AllSosigs skips the comparison
    /// so every living sosig in range is buffed.
    /// </summary>
    public enum IFFFilterMode
    {
        MatchPlayerIFF,
        CustomIFF,
        AllSosigs
    }

    [Header("Component References")]
    [Tooltip("The physical object component of this whistle. If unassigned, searches this GameObject.")]
    public FVRPhysicalObject PhysicalObject;

    [Tooltip("Optional transform representing the mouth tip of the whistle. If unassigned, uses this transform.")]
    public Transform MouthPoint;

    [Header("Audio")]
    [Tooltip("Audio event played when the whistle is blown.")]
    public AudioEvent WhistleAudioEvent;

    /// <summary>
    /// Holds the previous frame's result, so the entry buzz and the enter and exit logs fire once
    /// per transition rather than every frame.
    /// </summary>
    private bool m_isInMouthZone = false;
    /// <summary>
    /// Set to CooldownDuration on each blow and reduced by deltaTime in Update; blowing is allowed
    /// only once it reaches zero or below, so with 1.5 a blow at t=10 blocks further blows until
    /// about t=11.5.
    /// </summary>
    private float m_cooldownTimer = 0f;

    [Tooltip("Enables verbose console logging for debugging.")]
    public bool EnableDebugLogging = false;

    [Header("Mouth & Trigger Settings")]
    [Tooltip("Distance threshold in meters to the player's head to consider the whistle in the mouth zone.")]
    public float MouthDistanceThreshold = 0.2f;

    [Tooltip("Cooldown in seconds between whistle blows.")]
    public float CooldownDuration = 1.5f;

    [Header("AI Perception")]
    [Tooltip("If enabled, blowing the whistle broadcasts an AI sonic event alerting nearby enemy Sosigs.")]
    public bool AlertsNearbySosigs = true;

    [Tooltip("Perceived sound loudness value for AI perception.")]
    public float SoundLoudness = 80f;

    [Tooltip("Maximum range in meters at which Sosigs can hear this whistle.")]
    public float SoundAlertDistance = 50f;

    [Header("Player Power-Up")]
    [Tooltip("If enabled, applies a power-up buff to the player when the whistle is blown.")]
    public bool BuffPlayer = true;

    [Tooltip("The power-up type granted to the player. Note: QuadDamage, Invincibility, MuscleMeat, and Regen are fully supported.")]
    public PowerupType PlayerBuffType = PowerupType.QuadDamage;

    [Tooltip("Intensity level of the player power-up.")]
    public PowerUpIntensity PlayerIntensity = PowerUpIntensity.High;

    [Tooltip("Duration category of the player power-up.")]
    public PowerUpDuration PlayerDuration = PowerUpDuration.Short;

    /// <summary>
    /// Passed unchanged as the final argument of the player's ActivatePower call; sosigs get no
    /// such override.
    /// </summary>
    [Tooltip("Optional duration in seconds overriding PlayerDuration. Use -1 for default duration.")]
    public float PlayerDurationOverride = -1f;

    [Header("Sosig Ally Buff")]
    [Tooltip("If enabled, applies a power-up buff to nearby allied Sosigs.")]
    public bool BuffAlliedSosigs = true;

    [Tooltip("How Sosigs are filtered: MatchPlayerIFF, CustomIFF, or AllSosigs.")]
    public IFFFilterMode AlliedFilterMode = IFFFilterMode.MatchPlayerIFF;

    [Tooltip("The specific IFF team number to buff when AlliedFilterMode is set to CustomIFF.")]
    public int CustomIFF = 0;

    [Tooltip("Radius in meters to search for allied Sosigs to buff.")]
    public float SosigBuffRadius = 15f;

    /// <summary>
    /// The complement of 0 sets every bit, so by default the sphere query checks all layers.
    /// </summary>
    [Tooltip("Layer mask used to query colliders for nearby Sosigs.")]
    public LayerMask SosigLayerMask = ~0;

    [Tooltip("The power-up type granted to allied Sosigs.")]
    public PowerupType SosigBuffType = PowerupType.QuadDamage;

    [Tooltip("Intensity level of the allied Sosig power-up.")]
    public PowerUpIntensity SosigIntensity = PowerUpIntensity.High;

    [Tooltip("Duration category of the allied Sosig power-up.")]
    public PowerUpDuration SosigDuration = PowerUpDuration.Short;

    [Header("Visual Effects")]
    [Tooltip("If enabled, spawns an additional colored power-up cloud puff on the whistle.")]
    public bool SpawnBurstCloudVFX = true;

    /// <summary>
    /// Reused across calls and cleared at the start of each search; it keeps a sosig with several
    /// colliders in range from being buffed once per collider.
    /// </summary>
    private HashSet<Sosig> m_nearbySosigs = new HashSet<Sosig>();

    /// <summary>
    /// A missing reference is only logged; the component stays enabled, but Update then returns
    /// early every frame, so the whistle never blows.
    /// </summary>
    private void Awake()
    {
        if (PhysicalObject == null)
        {
            PhysicalObject = GetComponent<FVRPhysicalObject>();
        }

        if (PhysicalObject == null)
        {
            Debug.LogError("[TrenchWhistle] Missing mandatory FVRPhysicalObject reference on " + gameObject.name);
        }
    }

    private void Update()
    {
        // Counts down before the held checks, so the cooldown still expires while the whistle is
        // dropped; the value may end slightly below zero, which the <= 0 test accepts.
        if (m_cooldownTimer > 0f)
        {
            m_cooldownTimer -= Time.deltaTime;
        }

        if (PhysicalObject == null || !PhysicalObject.IsHeld || PhysicalObject.m_hand == null)
        {
            // Clearing the flag while not held means grabbing the whistle already near the mouth
            // still produces the entry buzz.
            m_isInMouthZone = false;
            return;
        }

        if (GM.CurrentPlayerBody == null || GM.CurrentPlayerBody.Head == null)
        {
            m_isInMouthZone = false;
            return;
        }

        Vector3 tipPos = MouthPoint != null ? MouthPoint.position : transform.position;
        float distToHead = Vector3.Distance(tipPos, GM.CurrentPlayerBody.Head.position);

        // With the default 0.2, a tip 0.15 m from the head counts as in the mouth zone and one
        // 0.25 m away does not.
        bool inZone = (distToHead <= MouthDistanceThreshold);

        if (inZone)
        {
            if (!m_isInMouthZone)
            {
                m_isInMouthZone = true;
                if (EnableDebugLogging)
                {
                    Debug.Log("[TrenchWhistle] Whistle entered mouth zone.");
                }

                if (PhysicalObject.m_hand.Buzzer != null)
                {
                    PhysicalObject.m_hand.Buzz(PhysicalObject.m_hand.Buzzer.Buzz_OnHoverInventorySlot);
                }
            }

            // A blow needs all three at once: tip in the zone, trigger input, and an expired
            // cooldown.
            if (PhysicalObject.m_hand.Input.TriggerDown && m_cooldownTimer <= 0f)
            {
                BlowWhistle();
            }
        }
        else
        {
            if (m_isInMouthZone)
            {
                m_isInMouthZone = false;
                if (EnableDebugLogging)
                {
                    Debug.Log("[TrenchWhistle] Whistle exited mouth zone.");
                }
            }
        }
    }

    private void BlowWhistle()
    {
        // The cooldown is armed before any effect runs. Each later step checks its own conditions
        // and references, so one step being skipped does not stop the others.
        m_cooldownTimer = CooldownDuration;

        if (EnableDebugLogging)
        {
            Debug.Log("[TrenchWhistle] Blowing whistle.");
        }

        // 1. Play localized audio cue
        if (WhistleAudioEvent != null)
        {
            SM.PlayGenericSound(WhistleAudioEvent, transform.position);
        }

        // 2. Haptic hand feedback
        if (PhysicalObject.m_hand != null && PhysicalObject.m_hand.Buzzer != null)
        {
            PhysicalObject.m_hand.Buzz(PhysicalObject.m_hand.Buzzer.Buzz_GunShot);
        }

        // 3. Emit AI sonic perception event
        if (AlertsNearbySosigs && GM.CurrentSceneSettings != null && GM.CurrentPlayerBody != null)
        {
            AIEntity playerEntity = null;
            // The first player entity is used as the sound's source when there is one; otherwise
            // null is passed.
            if (GM.CurrentPlayerBody.PlayerEntities != null && GM.CurrentPlayerBody.PlayerEntities.Count > 0)
            {
                playerEntity = GM.CurrentPlayerBody.PlayerEntities[0];
            }

            if (EnableDebugLogging)
            {
                Debug.Log("[TrenchWhistle] Emitting AI sonic perception event.");
            }

            // The sound comes from the whistle's position and carries the player's IFF, using
            // SoundLoudness and SoundAlertDistance as set.
            GM.CurrentSceneSettings.OnPerceiveableSound(
                SoundLoudness,
                SoundAlertDistance,
                transform.position,
                GM.CurrentPlayerBody.GetPlayerIFF(),
                playerEntity
            );
        }

        // 4. Grant power-ups to player
        if (BuffPlayer && GM.CurrentPlayerBody != null)
        {
            if (EnableDebugLogging)
            {
                Debug.Log("[TrenchWhistle] Applying power-up buff to player: " + PlayerBuffType.ToString());
            }

            GM.CurrentPlayerBody.ActivatePower(
                PlayerBuffType,
                PlayerIntensity,
                PlayerDuration,
                false,
                false,
                PlayerDurationOverride
            );
        }

        // 5. Grant power-ups to nearby allied Sosigs
        if (BuffAlliedSosigs && GM.CurrentPlayerBody != null)
        {
            // The null check on the player body matters because BuffNearbyAlliedSosigs reads the
            // player's IFF.
            BuffNearbyAlliedSosigs();
        }

        // 6. Visual Effects
        if (SpawnBurstCloudVFX)
        {
            // The cloud at the whistle uses PlayerBuffType even when BuffPlayer is off.
            SpawnBurstCloud(transform.position, PlayerBuffType);
        }
    }

    /// <summary>
    /// Finds colliders within SosigBuffRadius, resolves each to its sosig, skips dead or
    /// already-seen ones, and buffs those passing the IFF filter, spawning a cloud on each when
    /// that effect is enabled.
    /// </summary>
    private void BuffNearbyAlliedSosigs()
    {
        m_nearbySosigs.Clear();
        Vector3 pos = transform.position;
        // Collide includes trigger colliders in the results.
        Collider[] cols = Physics.OverlapSphere(pos, SosigBuffRadius, SosigLayerMask, QueryTriggerInteraction.Collide);
        
        // Worked out once per blow; in AllSosigs mode it holds CustomIFF but is never compared.
        int targetIFF = (AlliedFilterMode == IFFFilterMode.MatchPlayerIFF) ? GM.CurrentPlayerBody.GetPlayerIFF() : CustomIFF;

        for (int i = 0; i < cols.Length; i++)
        {
            Collider col = cols[i];
            // The SosigLink is looked up on the attached rigidbody's object, so colliders without
            // a rigidbody are ignored.
            if (col != null && col.attachedRigidbody != null)
            {
                SosigLink link = col.attachedRigidbody.gameObject.GetComponent<SosigLink>();
                if (link != null && link.S != null)
                {
                    Sosig sosig = link.S;
                    // A sosig goes into the set before the IFF test, so a non-matching sosig is
                    // also checked only once per blow; dead sosigs are never added.
                    if (sosig.BodyState != Sosig.SosigBodyState.Dead && !m_nearbySosigs.Contains(sosig))
                    {
                        m_nearbySosigs.Add(sosig);
                        bool match = (AlliedFilterMode == IFFFilterMode.AllSosigs || sosig.GetIFF() == targetIFF);

                        if (EnableDebugLogging)
                        {
                            Debug.Log($"[TrenchWhistle] Detected Sosig: {sosig.gameObject.name} (IFF: {sosig.GetIFF()}, Match: {match})");
                        }

                        if (match)
                        {
                            // Unlike the player call, no duration override is passed here.
                            sosig.ActivatePower(SosigBuffType, SosigIntensity, SosigDuration, false, false);
                            
                            if (SpawnBurstCloudVFX)
                            {
                                SpawnBurstCloud(sosig.transform.position, SosigBuffType);
                            }
                        }
                    }
                }
            }
        }
    }

    private void SpawnBurstCloud(Vector3 position, PowerupType type)
    {
        if (ManagerSingleton<PUM>.Instance != null && ManagerSingleton<PUM>.Instance.PowerupCloud != null)
        {
            // The enum's integer value indexes the cloud prefab list; an index outside the list,
            // or a null prefab, means no cloud spawns.
            int index = (int)type;
            if (index >= 0 && index < ManagerSingleton<PUM>.Instance.PowerupCloud.Count)
            {
                GameObject cloudPrefab = ManagerSingleton<PUM>.Instance.PowerupCloud[index];
                if (cloudPrefab != null)
                {
                    GameObject cloudObj = Instantiate(cloudPrefab, position, Quaternion.identity);
                    // Strip the PowerUp_Cloud component so only the visual puff remains
                    PowerUp_Cloud cloudScript = cloudObj.GetComponent<PowerUp_Cloud>();
                    if (cloudScript != null)
                    {
                        // Unity's Destroy takes effect at the end of the frame, so the spawned
                        // object's other components and visuals stay.
                        Destroy(cloudScript);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Resetting here lets the whistle blow immediately and buzz again on entry after it is
    /// re-enabled.
    /// </summary>
    private void OnDisable()
    {
        m_isInMouthZone = false;
        m_cooldownTimer = 0f;
    }
}
