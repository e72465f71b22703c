/*
 * Adds streamlined hammer and B/Y controls, a rescaled single action trigger, and custom hammer
 * and trigger poses to a Handgun. Awake binds the Handgun's private hammer, trigger and sear
 * fields through reflection. Update first turns the holding hand's inputs into hammer, safety,
 * selector, slide release and slide lock actions, then decides when the shot breaks and when the
 * trigger resets. LateUpdate runs after every Update, so the hammer and single action trigger
 * poses it writes replace whatever was set earlier in the frame. While streamlined slide lock
 * handling is on, the Handgun's safety and slide release control flags are switched off; their
 * cached values are written back when the hand lets go, when streamlined mode ends, or when the
 * component is destroyed.
 */
using System;
using System.Reflection;
using UnityEngine;
using FistVR;

public class AdvancedHandgunHelper : MonoBehaviour
{
    [Header("Component References")]
    [Tooltip("Reference to the Handgun component. Automatically resolved if left unassigned.")]
    public Handgun Handgun;

    [Tooltip("Transform of the hammer to animate.")]
    public Transform Hammer;
    
    [Tooltip("Optional reference to AdvancedHandgunSlideControl for Hush Puppy mechanism sync.")]
    public AdvancedHandgunSlideControl SlideControl;

    [Tooltip("Enables verbose console logging for debugging.")]
    public bool EnableDebugLogging = false;

    [Header("Streamlined Hammer Controls")]
    [Tooltip("Enables thumbstick click controls for cocking and decocking the hammer in Streamlined Mode.")]
    public bool EnableStreamlinedHammerControl = true;
    
    [Tooltip("Duration in seconds the thumbstick must be held down to trigger decocking instead of cocking.")]
    public float DecockHoldDuration = 0.35f;

    [Header("Streamlined Slide Lock Controls")]
    [Tooltip("Enables holding B/Y in Streamlined Mode to toggle the Hush Puppy slide lock mechanism.")]
    public bool EnableStreamlinedSlideLock = true;
    
    [Tooltip("Duration in seconds B/Y must be held down to toggle slide lock instead of executing tap actions (safety/selector/slide drop).")]
    public float SlideLockHoldDuration = 0.35f;

    [Header("Hammer Posing Override")]
    [Tooltip("Overrides the hammer transform in LateUpdate to allow a dedicated cocked rest angle separate from slide overtravel.")]
    public bool OverrideHammerPosing = true;
    
    [Tooltip("Interpolation style for the hammer (Rotation or Translate).")]
    public FVRPhysicalObject.InterpStyle HammerInterp = FVRPhysicalObject.InterpStyle.Rotation;
    
    [Tooltip("Axis of movement for the hammer.")]
    public FVRPhysicalObject.Axis HammerAxis = FVRPhysicalObject.Axis.X;
    
    [Tooltip("Hammer value when resting forward against the firing pin (uncocked).")]
    public float HammerForward = 0f;
    
    [Tooltip("Hammer value when resting at full cock on the sear notch.")]
    public float HammerCocked = 45f;
    
    [Tooltip("Hammer value when pushed fully rearward by slide overtravel.")]
    public float HammerRearward = 60f;

    [Header("Trigger Tuning & Animation")]
    [Tooltip("Enables re-scaled Single Action trigger pull and disconnector management.")]
    public bool EnableTriggerTuning = true;
    
    [Tooltip("Overrides the 3D trigger visual transform in LateUpdate during Single Action to eliminate take-up delay.")]
    public bool OverrideTriggerPosing = true;
    
    [Tooltip("Amount of physical VR controller trigger squeeze (0.0 to 1.0) required to break the shot in Single Action.")]
    public float SingleActionBreakThreshold = 0.30f;
    
    [Tooltip("Amount of physical VR controller trigger release (0.0 to 1.0) required to reset the sear and disconnector in Single Action.")]
    public float SingleActionResetThreshold = 0.20f;
    
    [Tooltip("Trigger break threshold when the handgun is in Double Action (hammer uncocked).")]
    public float DoubleActionBreakThreshold = 0.85f;
    
    [Tooltip("Eliminates the native 2-frame delay in Double Action firing, preventing fast trigger pulls from cocking without discharging.")]
    public bool FixDoubleActionSlapBug = true;

    // Internal field cache
    private FieldInfo m_hammerCockedField;
    private FieldInfo m_hammerDALerpField;
    private FieldInfo m_triggerFloatField;
    private FieldInfo m_isSeerReadyField;

    // Streamlined slide lock tracking
    private float m_stickHeldTimer = 0f;
    /// <summary>
    /// Only a TouchpadDown seen by this component sets this, so a press already under way when
    /// streamlined handling starts is not treated as a tap on release.
    /// </summary>
    private bool m_isStickHeld = false;
    /// <summary>
    /// Latches after a hold decocks, so one long hold decocks once and does not also cock the
    /// hammer on release.
    /// </summary>
    private bool m_hasExecutedDecock = false;
    
    private float m_byHeldTimer = 0f;
    private bool m_isByHeld = false;
    /// <summary>
    /// Latches after a hold toggles the slide lock, so the release that follows does not also run a
    /// tap action.
    /// </summary>
    private bool m_hasExecutedSlideLock = false;

    // Trigger break sync
    private bool m_wasHammerCockedLastFrame = false;
    /// <summary>
    /// True from the frame this helper releases the seer until the controller trigger falls to the
    /// reset value; while set, no second shot can break in single action.
    /// </summary>
    private bool m_hasFiredThisPull = false;

    // Control overrides
    private bool m_origSafetyControl = false;
    private bool m_origSlideReleaseControl = false;
    /// <summary>
    /// Guards the cache so the originals are stored only once; caching again would record the
    /// already cleared false flags.
    /// </summary>
    private bool m_hasOverriddenControls = false;

    /// <summary>
    /// Fills in missing references from this GameObject and binds the reflected fields. If no
    /// Handgun is found it returns early, and Update and LateUpdate then do nothing.
    /// </summary>
    private void Awake()
    {
        if (Handgun == null)
        {
            Handgun = GetComponent<Handgun>();
        }

        if (Handgun == null)
        {
            Debug.LogError("[AdvancedHandgunHelper] Mandatory Handgun component reference could not be found!");
            return;
        }

        if (Hammer == null)
        {
            // Defaults to the Handgun's own hammer transform, so the pose override moves the same
            // object the Handgun animates.
            Hammer = Handgun.Hammer;
        }

        if (SlideControl == null)
        {
            SlideControl = GetComponentInChildren<AdvancedHandgunSlideControl>();
        }

        // Initialize internal reflection fields
        m_hammerCockedField = typeof(Handgun).GetField("m_isHammerCocked", BindingFlags.Instance | BindingFlags.NonPublic);
        m_hammerDALerpField = typeof(Handgun).GetField("m_hammerDALerp", BindingFlags.Instance | BindingFlags.NonPublic);
        m_triggerFloatField = typeof(Handgun).GetField("m_triggerFloat", BindingFlags.Instance | BindingFlags.NonPublic);
        m_isSeerReadyField = typeof(Handgun).GetField("m_isSeerReady", BindingFlags.Instance | BindingFlags.NonPublic);

        // A field that fails to bind is only logged. Its getter then returns false or 0, so with
        // m_isHammerCocked unbound the helper treats the hammer as always uncocked.
        if (m_hammerCockedField == null)
        {
            Debug.LogError("[AdvancedHandgunHelper] Failed to bind internal field: m_isHammerCocked");
        }
        if (m_hammerDALerpField == null)
        {
            Debug.LogError("[AdvancedHandgunHelper] Failed to bind internal field: m_hammerDALerp");
        }
        if (m_triggerFloatField == null)
        {
            Debug.LogError("[AdvancedHandgunHelper] Failed to bind internal field: m_triggerFloat");
        }
        if (m_isSeerReadyField == null)
        {
            Debug.LogError("[AdvancedHandgunHelper] Failed to bind internal field: m_isSeerReady");
        }
    }

    private void Update()
    {
        if (Handgun == null) return;

        ProcessStreamlinedInput();
        ProcessTriggerTuning();
    }

    private void LateUpdate()
    {
        if (Handgun == null) return;

        ProcessHammerPose();
        ProcessTriggerPose();
    }

    // --- STREAMLINED INPUT & CONTROL OVERRIDES ---

    private void ProcessStreamlinedInput()
    {
        // With no hand holding the gun, the timers and fire latch are cleared and the control
        // flags are restored, so a button still held when the gun is dropped cannot complete an
        // action later.
        if (Handgun.m_hand == null)
        {
            ResetInputStates();
            return;
        }

        FVRViveHand hand = Handgun.m_hand;

        // If not in streamlined mode, clean up overrides and exit
        if (!hand.IsInStreamlinedMode)
        {
            // Hold timers are left as they are here, because the next Down event resets them
            // before they are used.
            RestoreNativeControls();
            return;
        }

        // Cache and override native safety/slide controls to prevent default B/Y/Joystick execution
        if (EnableStreamlinedSlideLock && !m_hasOverriddenControls)
        {
            // The originals are cached before being cleared, and ExecuteStreamlinedTapAction
            // checks the cached values to decide whether the gun offered safety or slide release
            // control at all.
            m_origSafetyControl = Handgun.HasSafetyControl;
            m_origSlideReleaseControl = Handgun.HasSlideReleaseControl;
            Handgun.HasSafetyControl = false;
            Handgun.HasSlideReleaseControl = false;
            m_hasOverriddenControls = true;
        }

        // 1. JOYSTICK CLICK (Cock/Decock)
        if (EnableStreamlinedHammerControl)
        {
            // A tap cocks and a hold decocks. Down starts the timer, Pressed adds each frame's
            // deltaTime, and once the total reaches DecockHoldDuration the hammer is decocked
            // once. Up cocks only when no decock happened; with the default 0.35 s, releasing
            // after 0.2 s cocks and releasing after 0.5 s has already decocked.
            if (hand.Input.TouchpadDown)
            {
                m_isStickHeld = true;
                m_hasExecutedDecock = false;
                m_stickHeldTimer = 0f;
                if (EnableDebugLogging) Debug.Log("[AdvancedHandgunHelper] Streamlined stick click initiated.");
            }

            if (m_isStickHeld && hand.Input.TouchpadPressed)
            {
                m_stickHeldTimer += Time.deltaTime;
                if (!m_hasExecutedDecock && m_stickHeldTimer >= DecockHoldDuration)
                {
                    if (EnableDebugLogging) Debug.Log("[AdvancedHandgunHelper] Hold threshold reached. Decocking hammer.");
                    Handgun.DeCockHammer(true, false);
                    m_hasExecutedDecock = true;
                }
            }

            if (hand.Input.TouchpadUp)
            {
                if (m_isStickHeld && !m_hasExecutedDecock)
                {
                    if (EnableDebugLogging) Debug.Log("[AdvancedHandgunHelper] Tap detected. Cocking hammer.");
                    Handgun.CockHammer(true);
                }
                m_isStickHeld = false;
                m_hasExecutedDecock = false;
                m_stickHeldTimer = 0f;
            }
        }

        // 2. B/Y BUTTONS (Safety / Selector / Slide Catch / Slide Lock)
        if (EnableStreamlinedSlideLock)
        {
            // Uses the same tap-or-hold pattern as the stick, with SlideLockHoldDuration as the
            // hold threshold.
            if (hand.Input.BYButtonDown)
            {
                m_isByHeld = true;
                m_hasExecutedSlideLock = false;
                m_byHeldTimer = 0f;
            }

            if (m_isByHeld && hand.Input.BYButtonPressed)
            {
                m_byHeldTimer += Time.deltaTime;
                if (!m_hasExecutedSlideLock && m_byHeldTimer >= SlideLockHoldDuration)
                {
                    if (EnableDebugLogging) Debug.Log("[AdvancedHandgunHelper] B/Y hold reached. Toggling Hush Puppy slide lock.");
                    
                    if (SlideControl != null)
                    {
                        SlideControl.ToggleSlideLock();
                    }
                    else if (Handgun.HasSlideLockFunctionality && Handgun.Slide != null && Handgun.Slide.CurPos == HandgunSlide.SlidePos.Forward)
                    {
                        // Fallback to vanilla toggle if SlideControl is not present
                        if (Handgun.IsSLideLockMechanismEngaged)
                        {
                            Handgun.IsSlideLockPushedUp = true;
                        }
                        else
                        {
                            Handgun.IsSlideLockHeldDown = true;
                        }
                    }
                    
                    // The buzz comes the moment the hold threshold is reached, before release, so
                    // the user can tell the hold registered.
                    hand.Buzz(hand.Buzzer.Buzz_BeginInteraction);
                    m_hasExecutedSlideLock = true;
                }
            }

            if (hand.Input.BYButtonUp)
            {
                if (m_isByHeld && !m_hasExecutedSlideLock)
                {
                    // Execute tap actions
                    ExecuteStreamlinedTapAction();
                }
                m_isByHeld = false;
                m_hasExecutedSlideLock = false;
                m_byHeldTimer = 0f;
            }
        }
    }

    /// <summary>
    /// Runs at most one action per tap, in priority order. The slide drops if the gun originally
    /// had slide release control and the catch is engaged. Otherwise a fire selector cycles. Only
    /// when there is no selector does the safety toggle, and only if safety control was originally
    /// enabled.
    /// </summary>
    private void ExecuteStreamlinedTapAction()
    {
        // A) Slide Release Catch (if slide is locked back)
        bool caughtSlide = false;
        if (m_origSlideReleaseControl && Handgun.IsSlideCatchEngaged())
        {
            Handgun.DropSlideRelease();
            caughtSlide = true;
        }

        // B) Trigger Group Controls (if slide didn't drop)
        if (!caughtSlide)
        {
            // Fire selector modes cycle first, then standard safety toggles
            if (Handgun.HasFireSelector)
            {
                Handgun.CycleFireSelector();
            }
            else if (m_origSafetyControl && Handgun.HasSafety)
            {
                Handgun.ToggleSafety();
            }
        }
    }

    /// <summary>
    /// Clears every hold state and the fire latch, then restores the control flags; this is used
    /// when no hand holds the gun.
    /// </summary>
    private void ResetInputStates()
    {
        m_isStickHeld = false;
        m_hasExecutedDecock = false;
        m_stickHeldTimer = 0f;

        m_isByHeld = false;
        m_hasExecutedSlideLock = false;
        m_byHeldTimer = 0f;

        m_hasFiredThisPull = false;

        RestoreNativeControls();
    }

    /// <summary>
    /// Does nothing unless the overrides were applied, so the cached values are written back once
    /// and are not copied over flags at other times.
    /// </summary>
    private void RestoreNativeControls()
    {
        if (m_hasOverriddenControls && Handgun != null)
        {
            Handgun.HasSafetyControl = m_origSafetyControl;
            Handgun.HasSlideReleaseControl = m_origSlideReleaseControl;
            m_hasOverriddenControls = false;
        }
    }

    // --- TRIGGER TUNING & BREAK SYNC ---

    private void ProcessTriggerTuning()
    {
        // While the hammer is cocked, this method decides the single action break itself against
        // the controller trigger. While it is uncocked, the Handgun breaks the shot using
        // DoubleActionBreakThreshold.
        if (!EnableTriggerTuning) return;
        if (Handgun.m_hand == null)
        {
            m_hasFiredThisPull = false;
            return;
        }

        bool cocked = GetIsHammerCocked();
        float triggerFloat = Handgun.m_hand.Input.TriggerFloat;
        // pullStart has a floor of 0.05, and resetFloat is kept between 0.01 and pullStart minus
        // 0.02. With the defaults these are 0.30 and 0.20. With a break threshold of 0.10 and a
        // reset of 0.20, the reset is clamped to 0.08, so reset stays below break.
        float pullStart = Mathf.Max(0.05f, SingleActionBreakThreshold);
        float resetFloat = Mathf.Clamp(SingleActionResetThreshold, 0.01f, pullStart - 0.02f);

        if (cocked)
        {
            // Single Action
            Handgun.TriggerBreakThreshold = 2.0f; // Block Handgun.cs from breaking the shot

            // The first frame that finds the hammer cocked after an uncocked one is where a double
            // action pull has cocked it; a trigger still at the break fires it at once.
            if (FixDoubleActionSlapBug && !m_wasHammerCockedLastFrame)
            {
                if (GetIsHammerCocked())
                {
                    // Fires only when the slide is fully forward, the safety is off, and a
                    // magazine is present if the gun has a magazine safety; the normal single
                    // action break at 390 uses the same test.
                    if (Handgun.Slide != null && Handgun.Slide.CurPos == HandgunSlide.SlidePos.Forward &&
                        !Handgun.IsSafetyEngaged && !(Handgun.HasMagazineSafety && Handgun.Magazine == null))
                    {
                        // Force immediate execution if trigger is already over threshold
                        float currentTrig = GetTriggerFloat();
                        // Compares the Handgun's internal trigger value, not the controller value.
                        // With the default 0.85 threshold it fires at 0.8075 or more.
                        // A seer already released means this pull has fired.
                        if (currentTrig >= DoubleActionBreakThreshold * 0.95f && GetIsSeerReady())
                        {
                            if (EnableDebugLogging) Debug.Log("[AdvancedHandgunHelper] Double Action slap condition detected. Discharging sear on current frame.");
                            m_hasFiredThisPull = true;
                            Handgun.ReleaseSeer();
                        }
                    }
                }
            }
            
            // After a break, the next shot needs the controller trigger at or below resetFloat.
            // With the defaults, a trigger that broke at 0.30 must fall to 0.20 or lower; then the
            // disconnector resets, the seer is marked ready, and the reset sound plays.
            if (m_hasFiredThisPull)
            {
                // Wait for full release to reset sear/disconnector
                if (triggerFloat <= resetFloat)
                {
                    m_hasFiredThisPull = false;
                    Handgun.HasTriggerReset = true; // Reset disconnector
                    SetIsSeerReady(true);
                    Handgun.PlayAudioEvent(FirearmAudioEventType.TriggerReset, 1f);
                    if (EnableDebugLogging) Debug.Log("[AdvancedHandgunHelper] Single Action disconnector re-engaged. Trigger reset.");
                }
            }
            else
            {
                // Check for break
                if (triggerFloat >= pullStart && GetIsSeerReady())
                {
                    if (Handgun.Slide != null && Handgun.Slide.CurPos == HandgunSlide.SlidePos.Forward &&
                        !Handgun.IsSafetyEngaged && !(Handgun.HasMagazineSafety && Handgun.Magazine == null))
                    {
                        if (EnableDebugLogging) Debug.Log("[AdvancedHandgunHelper] Single Action break reached. Discharging shot.");
                        m_hasFiredThisPull = true;
                        Handgun.ReleaseSeer();
                    }
                }
            }
        }
        else
        {
            // Double Action
            Handgun.TriggerBreakThreshold = DoubleActionBreakThreshold;

            // In double action the latch is cleared at the same reset value, so a pull that cocks
            // the hammer afterwards is not blocked in single action.
            if (triggerFloat <= resetFloat)
            {
                m_hasFiredThisPull = false;
            }
        }

        // The next frame compares against this to spot the uncocked-to-cocked transition that the
        // slap check uses.
        m_wasHammerCockedLastFrame = cocked;
    }

    // --- POSE & ANIMATION OVERRIDES ---

    private void ProcessHammerPose()
    {
        // Picks the hammer value from the cock state and from slideBack, which is 1 minus
        // GetSlideLerpBetweenLockAndFore. Mathf.Lerp clamps its t. With the defaults and slideBack
        // 0.5, a cocked hammer gets Lerp(45, 60, 0.5) = 52.5 and an uncocked one gets Lerp(0, 60,
        // 0.5) = 30. At slideBack 0.001 or less, a cocked hammer rests at 45, and an uncocked one
        // follows the double action lerp; a daLerp of 0.4 gives 18.
        if (!OverrideHammerPosing || Hammer == null) return;

        bool cocked = GetIsHammerCocked();
        float slideBack = 0f;
        
        if (Handgun.Slide != null)
        {
            slideBack = 1.0f - Handgun.Slide.GetSlideLerpBetweenLockAndFore();
        }

        float targetHammer = HammerForward;

        if (slideBack > 0.001f)
        {
            // Rearward overtravel when cocked, base pivot position when jammed forward
            if (cocked)
            {
                targetHammer = Mathf.Lerp(HammerCocked, HammerRearward, slideBack);
            }
            else
            {
                targetHammer = Mathf.Lerp(HammerForward, HammerRearward, slideBack);
            }
        }
        else
        {
            if (cocked)
            {
                // Resting on sear notch
                targetHammer = HammerCocked;
            }
            else
            {
                // Double action lerp pivot
                float daLerp = GetHammerDALerp();
                targetHammer = Mathf.Lerp(HammerForward, HammerCocked, daLerp);
            }
        }

        ApplyHammerTransform(targetHammer);
    }

    /// <summary>
    /// Runs only while cocked and held. The controller trigger, as a fraction of pullStart, is
    /// mapped from 90% of the Handgun's TriggerResetThreshold up to DoubleActionBreakThreshold, and
    /// then between TriggerUnheld and TriggerHeld. With pullStart 0.30 and a trigger at 0.15,
    /// saProgress is 0.5. With a TriggerResetThreshold of 0.4, mappedProgress is Lerp(0.36, 0.85,
    /// 0.5) = 0.605. At the break point the trigger is drawn as far back as a double action break.
    /// </summary>
    private void ProcessTriggerPose()
    {
        if (!OverrideTriggerPosing || Handgun.Trigger == null) return;

        bool cocked = GetIsHammerCocked();
        if (!cocked || Handgun.m_hand == null)
        {
            return; // Let native Double Action positioning run
        }

        float triggerFloat = Handgun.m_hand.Input.TriggerFloat;
        float pullStart = Mathf.Max(0.05f, SingleActionBreakThreshold);
        
        // Progress from 0.0 to 1.0 within Single Action range
        float saProgress = Mathf.Clamp01(triggerFloat / pullStart);

        // Map trigger progress to re-scaled visual angle
        float limitA = Handgun.TriggerResetThreshold * 0.90f; // Slight gap for smooth overlap
        float limitB = DoubleActionBreakThreshold;
        
        float mappedProgress = Mathf.Lerp(limitA, limitB, saProgress);
        float visualAngle = Mathf.Lerp(Handgun.TriggerUnheld, Handgun.TriggerHeld, mappedProgress);

        // Apply transformation to trigger visual object
        if (Handgun.TriggerInterp == FVRPhysicalObject.InterpStyle.Translate)
        {
            Vector3 pos = Handgun.Trigger.localPosition;
            if (Handgun.TriggerAxis == FVRPhysicalObject.Axis.X) pos.x = visualAngle;
            else if (Handgun.TriggerAxis == FVRPhysicalObject.Axis.Y) pos.y = visualAngle;
            else if (Handgun.TriggerAxis == FVRPhysicalObject.Axis.Z) pos.z = visualAngle;
            Handgun.Trigger.localPosition = pos;
        }
        else
        {
            Vector3 rot = Handgun.Trigger.localEulerAngles;
            if (Handgun.TriggerAxis == FVRPhysicalObject.Axis.X) rot.x = visualAngle;
            else if (Handgun.TriggerAxis == FVRPhysicalObject.Axis.Y) rot.y = visualAngle;
            else if (Handgun.TriggerAxis == FVRPhysicalObject.Axis.Z) rot.z = visualAngle;
            Handgun.Trigger.localEulerAngles = rot;
        }
    }

    // --- REFLECTION WRAPPERS ---

    private void ApplyHammerTransform(float val)
    {
        if (HammerInterp == FVRPhysicalObject.InterpStyle.Translate)
        {
            Vector3 pos = Hammer.localPosition;
            if (HammerAxis == FVRPhysicalObject.Axis.X) pos.x = val;
            else if (HammerAxis == FVRPhysicalObject.Axis.Y) pos.y = val;
            else if (HammerAxis == FVRPhysicalObject.Axis.Z) pos.z = val;
            Hammer.localPosition = pos;
        }
        else
        {
            Vector3 rot = Hammer.localEulerAngles;
            if (HammerAxis == FVRPhysicalObject.Axis.X) rot.x = val;
            else if (HammerAxis == FVRPhysicalObject.Axis.Y) rot.y = val;
            else if (HammerAxis == FVRPhysicalObject.Axis.Z) rot.z = val;
            Hammer.localEulerAngles = rot;
        }
    }

    /// <summary>
    /// Each getter returns false or 0 when its field did not bind or no Handgun is set, so callers
    /// never need to null-check the reflection.
    /// </summary>
    private bool GetIsHammerCocked()
    {
        if (m_hammerCockedField != null && Handgun != null)
            return (bool)m_hammerCockedField.GetValue(Handgun);
        return false;
    }

    private float GetHammerDALerp()
    {
        if (m_hammerDALerpField != null && Handgun != null)
            return (float)m_hammerDALerpField.GetValue(Handgun);
        return 0f;
    }

    private float GetTriggerFloat()
    {
        if (m_triggerFloatField != null && Handgun != null)
            return (float)m_triggerFloatField.GetValue(Handgun);
        return 0f;
    }

    private bool GetIsSeerReady()
    {
        if (m_isSeerReadyField != null && Handgun != null)
            return (bool)m_isSeerReadyField.GetValue(Handgun);
        return false;
    }

    /// <summary>
    /// Does nothing when the field did not bind, so in that case the trigger reset at 380 leaves
    /// the seer state alone.
    /// </summary>
    private void SetIsSeerReady(bool val)
    {
        if (m_isSeerReadyField != null && Handgun != null)
        {
            m_isSeerReadyField.SetValue(Handgun, val);
        }
    }

    private void OnDestroy()
    {
        // Restore native controls on destruction
        RestoreNativeControls();
    }
}
