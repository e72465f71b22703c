/*
 * Lets each barrel of a multi-barrel Derringer behave as its own gun: the firearm's round type,
 * recoil profiles and gunshot audio are swapped to those of the current barrel. Barrel changes
 * come from a right-side touchpad press through SwitchBarrel, or from any other change to
 * m_curBarrel noticed in Update, and both lead to SyncBarrelState. Each barrel's MuzzlePoint is
 * redirected every frame to the nearest attached muzzle device, using muzzle points recorded at
 * Awake and restored in OnDestroy.
 */
using UnityEngine;
using FistVR;
using System.Collections.Generic;

public class DerringerBarrelSwitcherHelper : MonoBehaviour
{
    [Header("Derringer Reference")]
    [Tooltip("Reference to the Derringer firearm. Automatically resolved from parent if unassigned.")]
    public Derringer TargetDerringer;

    [Header("Per-Barrel Recoil Profiles")]
    [Tooltip("Recoil profiles matching TargetDerringer.Barrels indices (e.g. index 0 = .22, index 1 = .410).")]
    public List<FVRFireArmRecoilProfile> BarrelRecoilProfiles = new List<FVRFireArmRecoilProfile>();

    [Tooltip("Optional stocked recoil profiles matching TargetDerringer.Barrels indices when using a shoulder stock.")]
    public List<FVRFireArmRecoilProfile> BarrelStockedRecoilProfiles = new List<FVRFireArmRecoilProfile>();

    [Header("Per-Barrel Gunshot Audio Sets")]
    [Tooltip("Optional audio clip sets matching TargetDerringer.Barrels indices (e.g. index 0 = rifle crack, index 1 = shotgun blast).")]
    public List<FVRFirearmAudioSet> BarrelAudioClipSets = new List<FVRFirearmAudioSet>();

    [Header("Muzzle Device Routing")]
    [Tooltip("If true, dynamically routes each barrel's MuzzlePoint to its own mounted suppressor/brake.")]
    public bool EnableMuzzleDeviceRouting = true;

    [Tooltip("Maximum distance in meters from a barrel muzzle to an attached device for it to be paired.")]
    public float MaxMountProximityDistance = 0.15f;

    [Tooltip("Per-barrel toggle matching Barrels indices. Set false on barrels that should never route through a device. If empty, all barrels route.")]
    public List<bool> BarrelSupportsMuzzleDevice = new List<bool>();

    [Header("Audio Feedback")]
    [Tooltip("Optional custom audio event when switching barrels. If empty, uses firearm default FireSelector sound.")]
    public AudioEvent AudEvent_SwitchBarrel;

    /// <summary>
    /// The barrel index at the last sync, compared each frame to detect switches made elsewhere.
    /// </summary>
    private int m_lastObservedBarrel;
    /// <summary>
    /// Each barrel's own muzzle transform, indexed like Barrels, used for distance checks and for
    /// restoring the muzzle when no device is paired.
    /// </summary>
    private Transform[] m_originalMuzzlePoints;

    public void Awake()
    {
        if (TargetDerringer == null)
        {
            TargetDerringer = GetComponentInParent<Derringer>();
        }
        
        if (TargetDerringer != null)
        {
            // Clearing DoesHammerIterateBarrel leaves this helper's IterateBarrel call as its way
            // of changing barrels.
            TargetDerringer.DoesHammerIterateBarrel = false;
            
            if (TargetDerringer.Barrels != null)
            {
                // Recorded before SyncBarrelState, whose routing can overwrite MuzzlePoint with a
                // device transform.
                m_originalMuzzlePoints = new Transform[TargetDerringer.Barrels.Count];
                for (int i = 0; i < TargetDerringer.Barrels.Count; i++)
                {
                    if (TargetDerringer.Barrels[i] != null)
                    {
                        m_originalMuzzlePoints[i] = TargetDerringer.Barrels[i].MuzzlePoint;
                    }
                }
            }

            SyncBarrelState();
            m_lastObservedBarrel = TargetDerringer.m_curBarrel;
        }
    }

    /// <summary>
    /// Polls for barrel changes, refreshes the muzzle routing, and reads switch input from the hand
    /// holding the frame.
    /// </summary>
    public void Update()
    {
        if (TargetDerringer == null) return;

        // Catches barrel changes made by code other than SwitchBarrel, with a buzz if the gun is
        // held.
        if (TargetDerringer.m_curBarrel != m_lastObservedBarrel)
        {
            m_lastObservedBarrel = TargetDerringer.m_curBarrel;
            SyncBarrelState();
            
            if (TargetDerringer.IsHeld && TargetDerringer.m_hand != null)
            {
                TargetDerringer.m_hand.Buzz(TargetDerringer.m_hand.Buzzer.Buzz_BeginInteraction);
            }
        }

        // Continuously update routing to detect attachments/detachments at any time
        UpdateMuzzleRouting();

        if (!TargetDerringer.IsHeld || TargetDerringer.m_hand == null)
        {
            return;
        }

        FVRViveHand hand = TargetDerringer.m_hand;

        bool switchInput = false;
        if (hand.IsInStreamlinedMode)
        {
            if (hand.Input.TouchpadDown) switchInput = true;
        }
        else
        {
            if (hand.Input.TouchpadDown)
            {
                Vector2 touchpadAxes = hand.Input.TouchpadAxes;
                // In the classic layout only a press at least 0.2 from centre and within 45
                // degrees of the right edge counts, so other touchpad directions keep their usual
                // uses.
                if (touchpadAxes.magnitude > 0.2f && Vector2.Angle(touchpadAxes, Vector2.right) < 45f)
                {
                    switchInput = true;
                }
            }
        }

        if (switchInput)
        {
            SwitchBarrel(hand);
        }
    }

    /// <summary>
    /// Moves the Derringer to its next barrel, applies that barrel's settings and gives feedback.
    /// The hand argument lets a caller choose which controller buzzes.
    /// </summary>
    public void SwitchBarrel(FVRViveHand hand = null)
    {
        if (TargetDerringer == null) return;

        TargetDerringer.IterateBarrel();
        // Recording the new index first stops the next Update from treating this switch as an
        // outside change and buzzing a second time.
        m_lastObservedBarrel = TargetDerringer.m_curBarrel;
        
        SyncBarrelState();

        if (AudEvent_SwitchBarrel != null)
        {
            SM.PlayGenericSound(AudEvent_SwitchBarrel, transform.position);
        }
        else
        {
            TargetDerringer.PlayAudioEvent(FirearmAudioEventType.FireSelector);
        }

        if (hand != null)
        {
            hand.Buzz(hand.Buzzer.Buzz_BeginInteraction);
        }
        else if (TargetDerringer.IsHeld && TargetDerringer.m_hand != null)
        {
            TargetDerringer.m_hand.Buzz(TargetDerringer.m_hand.Buzzer.Buzz_BeginInteraction);
        }
    }

    /// <summary>
    /// Copies the current barrel's per-barrel settings onto the Derringer.
    /// </summary>
    private void SyncBarrelState()
    {
        // An index beyond the list leaves all settings unchanged.
        if (TargetDerringer.Barrels != null && TargetDerringer.Barrels.Count > TargetDerringer.m_curBarrel)
        {
            int idx = TargetDerringer.m_curBarrel;
            FVRFireArmChamber activeChamber = TargetDerringer.Barrels[idx].Chamber;

            // 1. Update round type
            if (activeChamber != null)
            {
                TargetDerringer.RoundType = activeChamber.RoundType;
            }

            // 2. Dynamically switch standard and stocked recoil profiles
            if (BarrelRecoilProfiles != null && BarrelRecoilProfiles.Count > idx)
            {
                if (BarrelRecoilProfiles[idx] != null)
                {
                    // Missing or null entries keep the previous profile. For example, a list
                    // holding only index 0 leaves barrel 1 on barrel 0's recoil.
                    TargetDerringer.RecoilProfile = BarrelRecoilProfiles[idx];
                }
            }
            
            if (BarrelStockedRecoilProfiles != null && BarrelStockedRecoilProfiles.Count > idx)
            {
                if (BarrelStockedRecoilProfiles[idx] != null)
                {
                    TargetDerringer.RecoilProfileStocked = BarrelStockedRecoilProfiles[idx];
                }
            }

            // 3. Dynamically update audio clip sets for the chambered barrel
            if (BarrelAudioClipSets != null && BarrelAudioClipSets.Count > idx)
            {
                if (BarrelAudioClipSets[idx] != null)
                {
                    TargetDerringer.AudioClipSet = BarrelAudioClipSets[idx];
                }
            }

            // Routing is refreshed here too, so a sync from Awake or a switch takes effect within
            // the same call.
            UpdateMuzzleRouting();
        }
    }

    /// <summary>
    /// Dynamic MuzzlePoint routing.
    /// Iterates all barrels and checks if any mounted device (suppressor/brake) is close to its muzzle,
    /// assigning it dynamically, and restoring the original muzzle point if the device is taken off.
    /// </summary>
    private void UpdateMuzzleRouting()
    {
        // Needs the muzzle points recorded at Awake; without them no rerouting happens.
        if (!EnableMuzzleDeviceRouting || TargetDerringer == null || TargetDerringer.Barrels == null || m_originalMuzzlePoints == null) return;

        bool hasMount = TargetDerringer.MuzzleDevices != null && TargetDerringer.MuzzleDevices.Count > 0;

        for (int i = 0; i < TargetDerringer.Barrels.Count; i++)
        {
            if (i >= m_originalMuzzlePoints.Length || m_originalMuzzlePoints[i] == null || TargetDerringer.Barrels[i] == null)
            {
                continue;
            }

            // Barrels past the end of BarrelSupportsMuzzleDevice default to allowing a device.
            bool supportsDevice = true;
            if (BarrelSupportsMuzzleDevice != null && BarrelSupportsMuzzleDevice.Count > i)
            {
                supportsDevice = BarrelSupportsMuzzleDevice[i];
            }

            Transform closestMount = null;

            if (hasMount && supportsDevice)
            {
                // The search starts at the proximity limit and uses a strict less-than, so a
                // device exactly 0.15 m away is not paired.
                float closestDist = MaxMountProximityDistance;
                Vector3 barrelMuzzlePos = m_originalMuzzlePoints[i].position;

                for (int j = 0; j < TargetDerringer.MuzzleDevices.Count; j++)
                {
                    MuzzleDevice device = TargetDerringer.MuzzleDevices[j];
                    if (device != null && device.Muzzle != null)
                    {
                        // Distance is measured from the barrel's own muzzle to the device's root
                        // transform, but the barrel is given the device's Muzzle. One device can
                        // serve every barrel within range.
                        float dist = Vector3.Distance(barrelMuzzlePos, device.transform.position);
                        if (dist < closestDist)
                        {
                            closestDist = dist;
                            closestMount = device.Muzzle;
                        }
                    }
                }
            }

            // For example, a suppressor 0.02 m from barrel 0 and 0.18 m from barrel 1 reroutes
            // only barrel 0; barrel 1 keeps its own muzzle.
            if (closestMount != null)
            {
                TargetDerringer.Barrels[i].MuzzlePoint = closestMount;
            }
            else
            {
                TargetDerringer.Barrels[i].MuzzlePoint = m_originalMuzzlePoints[i];
            }
        }
    }

    /// <summary>
    /// Puts every barrel back on its recorded muzzle point so no barrel keeps a device transform
    /// after this helper is gone.
    /// </summary>
    public void OnDestroy()
    {
        // Restore original muzzle points on destruction
        if (TargetDerringer != null && TargetDerringer.Barrels != null && m_originalMuzzlePoints != null)
        {
            for (int i = 0; i < TargetDerringer.Barrels.Count; i++)
            {
                if (i < m_originalMuzzlePoints.Length && m_originalMuzzlePoints[i] != null && TargetDerringer.Barrels[i] != null)
                {
                    TargetDerringer.Barrels[i].MuzzlePoint = m_originalMuzzlePoints[i];
                }
            }
        }
    }
}
