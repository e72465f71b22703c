/*
 * Lets the off hand work a flaregun's break-open barrel: a downward tilt of the off hand pops the
 * latch, hand position swings the open barrel, and bringing it near closed latches it again. The
 * handle takes the hinge over from the Flaregun, and every path that finds the Closing state turns
 * it back to Open so the firearm's own closing motion never runs. While the handle is held,
 * UpdateInteraction sets the hinge angle directly from the hand. When the handle is released and
 * UseKinematicPhysics is on, FVRUpdate integrates gravity, main-hand jerk and wrist twist instead.
 * Both paths share m_currentAngle, m_angularVelocity and m_hasOpened, and SnapShutFromPhysics
 * resets all of them when the barrel latches.
 */
using UnityEngine;
using FistVR;

public class FlaregunBarrelHandle : FVRAlternateGrip
{
    [Header("Flaregun Reference")]
    [Tooltip("Reference to the parent Flaregun. Automatically resolved from parent if unassigned.")]
    public Flaregun TargetFlaregun;

    /// <summary>
    /// Arms snap-shut. It is set once the barrel passes the ArmLatchThreshold fraction or hits the
    /// open stop, and cleared on latch and on every reset from Closing; without it a barrel
    /// starting at angle 0 would latch straight away.
    /// </summary>
    private bool m_hasOpened = false;
    /// <summary>
    /// Hinge angle in degrees from closed (0), with the same sign as RotOut.
    /// </summary>
    private float m_currentAngle = 0.0f;
    /// <summary>
    /// Degrees per second. It is only integrated in kinematic mode, and the held path zeroes it so
    /// a released barrel starts from rest.
    /// </summary>
    private float m_angularVelocity = 0.0f;
    /// <summary>
    /// Main-hand velocity from the previous frame, used to difference into an acceleration.
    /// </summary>
    private Vector3 m_lastHandVel = Vector3.zero;
    /// <summary>
    /// Pitch baseline taken on the first closed-state update after a grab; m_hasGrabPitch is
    /// cleared on grab, release and latch so each of these starts a fresh baseline.
    /// </summary>
    private float m_initialPitch = 0f;
    private bool m_hasGrabPitch = false;

    [Header("Button Lockout")]
    [Tooltip("If true, disables the B/Y and Touchpad unlatch buttons on the firearm so opening relies purely on pulling the barrel.")]
    public bool DisableButtonUnlatch = true;

    [Header("Grab to Unlatch Configuration")]
    [Tooltip("If true, pulling on the closed barrel will pop the latch open without needing a controller button.")]
    public bool CanGrabToUnlatch = true;
    [Tooltip("Angular downward tilt in degrees of the offhand relative to the main hand required to pop the breach open.")]
    public float UnlatchAngleThreshold = 4.0f;

    [Header("Manual Snap Thresholds")]
    [Tooltip("Angle in degrees from closed where the barrel automatically snaps shut and locks.")]
    public float SnapAngleThreshold = 4.0f;
    [Tooltip("Fraction of the stroke the barrel must open past to arm latching again (0 = fully open, 1 = fully closed).")]
    public float ArmLatchThreshold = 0.4f;

    [Header("Hinge Physics Mode")]
    [Tooltip("If true, barrel drops under gravity and can be flicked shut. If false, barrel has fixed friction and stays where left.")]
    public bool UseKinematicPhysics = false;
    [Tooltip("Strength of gravity pulling on the barrel when UseKinematicPhysics is true.")]
    public float GravityStrength = 1200.0f;
    [Tooltip("Sensitivity to wrist flicks and arm jerks for snapping the barrel shut when UseKinematicPhysics is true.")]
    public float FlickSensitivity = 25.0f;
    [Tooltip("Rotational drag/damping on the barrel swing when UseKinematicPhysics is true.")]
    public float AngularDamping = 6.0f;
    [Tooltip("Bounciness when the barrel swings open and hits RotOut when UseKinematicPhysics is true.")]
    public float StopBounciness = 0.15f;

    public override void Awake()
    {
        base.Awake();
        if (TargetFlaregun == null)
        {
            // Every later method returns early or skips its work while this stays null.
            TargetFlaregun = GetComponentInParent<Flaregun>();
        }

        // Prevent normal SteamVR button closures from instantly closing the barrel when trying to pop it open
        if (TargetFlaregun != null)
        {
            if (DisableButtonUnlatch)
            {
                // The chamber is made accessible again by this handle's own open paths.
                TargetFlaregun.CanUnlatch = false;
                if (TargetFlaregun.Chamber != null)
                {
                    TargetFlaregun.Chamber.IsAccessible = false;
                }
            }
        }
    }

    public override void FVRUpdate()
    {
        base.FVRUpdate();

        // Hinge.parent is needed to turn HingeAxis into a world axis.
        if (TargetFlaregun == null || TargetFlaregun.Hinge == null || TargetFlaregun.Hinge.parent == null)
        {
            return;
        }

        // If held, enforce fallback bindings for when the firearm drops back into its normal vertical stance
        if (IsHeld && m_hand != null)
        {
            // Registers this handle as AltGrip only while a different hand holds the firearm; if
            // the firearm's hand is null or is this same hand, a leftover registration is cleared.
            if (TargetFlaregun.m_hand != null && TargetFlaregun.m_hand != m_hand)
            {
                if (TargetFlaregun.AltGrip != this)
                {
                    TargetFlaregun.AltGrip = this;
                }
            }
            else if (TargetFlaregun.AltGrip == this)
            {
                TargetFlaregun.AltGrip = null;
            }
        }

        // Cancel the firearm's own closing animation so the hinge stays under this handle's control
        if (TargetFlaregun.m_hingeState == Flaregun.HingeState.Closing)
        {
            // Angle 0 with m_hasOpened false leaves the barrel resting open but unarmed, so it
            // does not latch again at once.
            TargetFlaregun.m_hingeState = Flaregun.HingeState.Open;
            TargetFlaregun.m_hingeLerp = 0f;
            m_currentAngle = 0f;
            m_angularVelocity = 0f;
            m_hasOpened = false;
            if (TargetFlaregun.Chamber != null)
            {
                TargetFlaregun.Chamber.IsAccessible = true;
            }
        }
        // Kinematic Gravity & Momentum Flick Simulation when Unheld but left physical
        if (TargetFlaregun.m_hingeState == Flaregun.HingeState.Open && !IsHeld && UseKinematicPhysics)
        {
            // Runs only while the handle is released; the held case is covered by
            // UpdateInteraction.
            SimulateKinematicPhysics();
        }
        // Recorded every frame, so the first simulated frame after the barrel was held or shut, or
        // the main hand was away, takes its difference from the frame before and not an old one.
        m_lastHandVel = TargetFlaregun.m_hand != null ? TargetFlaregun.m_hand.Input.VelLinearWorld : Vector3.zero;
    }

    private void SimulateKinematicPhysics()
    {
        float dt = Time.deltaTime;
        // Skips paused or tiny frames, since dt divides the hand acceleration.
        if (dt <= 0.0001f) return;

        Transform parent = TargetFlaregun.Hinge.parent;
        Vector3 localAxis = GetAxisVector(TargetFlaregun.HingeAxis);
        Vector3 worldHingeAxis = parent.TransformDirection(localAxis);

        // 1. Gravity's pull about the hinge
        Quaternion spin = Quaternion.AngleAxis(m_currentAngle, worldHingeAxis);
        // The gun's forward, rotated by the current hinge angle, stands in for the barrel
        // direction; its cross with down, taken along the hinge axis, gives a signed pull whose
        // size peaks when the barrel is horizontal across the axis.
        Vector3 currentForward = spin * TargetFlaregun.transform.forward;

        Vector3 tangentAccel = Vector3.Cross(currentForward, Vector3.down);
        float gravityTorque = Vector3.Dot(worldHingeAxis, tangentAccel);

        float jerkTorque = 0f;
        float flickTorque = 0f;

        // 2. If being held by main hand, sample swing torque and linear wrist snapback
        if (TargetFlaregun.m_hand != null)
        {
            Vector3 handVel = TargetFlaregun.m_hand.Input.VelLinearWorld;
            Vector3 handAngVel = TargetFlaregun.m_hand.Input.VelAngularWorld;

            // Estimate linear hand acceleration
            Vector3 handAcc = (handVel - m_lastHandVel) / dt;

            // Calculate impact torque on barrel lever
            Vector3 torque = Vector3.Cross(currentForward, -handAcc);
            jerkTorque = Vector3.Dot(worldHingeAxis, torque);

            // A twist of the wrist about the hinge pushes the barrel the opposite way
            flickTorque = -Vector3.Dot(worldHingeAxis, handAngVel);
        }

        // 3. Resolve total angular velocity with gravity-driven closing drop
        float angularAccel = (gravityTorque * GravityStrength) + (jerkTorque + (flickTorque * 50f)) * FlickSensitivity;
        m_angularVelocity += angularAccel * dt;

        // Viscous rotational drag/damping
        m_angularVelocity -= m_angularVelocity * AngularDamping * dt;

        // Integrate angle
        m_currentAngle += m_angularVelocity * dt;

        // 4. Resolve the closed and open stops, whichever way RotOut points
        float rotOut = TargetFlaregun.RotOut;
        // Min and max let the stops work whether RotOut is positive or negative.
        float minAngle = Mathf.Min(0f, rotOut);
        float maxAngle = Mathf.Max(0f, rotOut);

        if (rotOut > 0f)
        {
            // At the open stop the angle is clamped, outward speed is reversed and scaled by
            // StopBounciness, and latching is armed.
            if (m_currentAngle >= maxAngle)
            {
                m_currentAngle = maxAngle;
                if (m_angularVelocity > 0f)
                {
                    m_angularVelocity = -m_angularVelocity * StopBounciness;
                }
                m_hasOpened = true;
            }
            else if (m_currentAngle <= 0f)
            {
                // Reaching closed latches only if armed; otherwise the barrel rests at 0 with its
                // speed zeroed. The return skips the hinge write, since SnapShutFromPhysics has
                // already placed it.
                if (m_hasOpened)
                {
                    SnapShutFromPhysics();
                    return;
                }
                else
                {
                    m_currentAngle = 0f;
                    m_angularVelocity = 0f;
                }
            }
        }
        else
        {
            // Mirror of the branch above for a negative RotOut.
            if (m_currentAngle <= minAngle)
            {
                m_currentAngle = minAngle;
                if (m_angularVelocity < 0f)
                {
                    m_angularVelocity = -m_angularVelocity * StopBounciness;
                }
                m_hasOpened = true;
            }
            else if (m_currentAngle >= 0f)
            {
                if (m_hasOpened)
                {
                    SnapShutFromPhysics();
                    return;
                }
                else
                {
                    m_currentAngle = 0f;
                    m_angularVelocity = 0f;
                }
            }
        }

        // Dynamic physics sensitivity: Arm latching unlocks as soon as barrel swings past ArmLatchThreshold (e.g. halfway)
        if (Mathf.Abs(m_currentAngle) > Mathf.Abs(rotOut) * ArmLatchThreshold)
        {
            m_hasOpened = true;
        }

        // Chamber is physically exposed and reloadable anytime barrel is open
        if (TargetFlaregun.Chamber != null)
        {
            TargetFlaregun.Chamber.IsAccessible = true;
        }

        // 5. Apply kinematic rotation
        SetAnimatedComponent(TargetFlaregun.Hinge, m_currentAngle, FVRPhysicalObject.InterpStyle.Rotation, TargetFlaregun.HingeAxis);
        // Fraction of the stroke, e.g. 30 / 60 = 0.5; angle and RotOut share a sign, so the ratio
        // is non-negative.
        TargetFlaregun.m_hingeLerp = Mathf.Clamp01(m_currentAngle / rotOut);
    }

    private void SnapShutFromPhysics()
    {
        // Latch runs first, then the state, lerp and hinge are forced to Closed and 0.
        TargetFlaregun.Latch();
        TargetFlaregun.m_hingeLerp = 0.0f;
        TargetFlaregun.m_hingeState = Flaregun.HingeState.Closed;
        SetAnimatedComponent(TargetFlaregun.Hinge, 0f, FVRPhysicalObject.InterpStyle.Rotation, TargetFlaregun.HingeAxis);
        m_currentAngle = 0f;
        m_angularVelocity = 0f;
        m_hasOpened = false;
        // Forces a new baseline, so unlatching again needs a fresh tilt from the pose at that
        // moment.
        m_hasGrabPitch = false;
        if (TargetFlaregun.Chamber != null)
        {
            TargetFlaregun.Chamber.IsAccessible = false;
        }
        if (TargetFlaregun.m_hand != null)
        {
            TargetFlaregun.m_hand.Buzz(TargetFlaregun.m_hand.Buzzer.Buzz_BeginInteraction);
        }
    }

    public override void BeginInteraction(FVRViveHand hand)
    {
        base.BeginInteraction(hand);
        // Each grab measures unlatch tilt from where the hand is at grab time.
        m_hasGrabPitch = false;

        if (TargetFlaregun != null)
        {
            // Restore off-hand grip anchor if Main Hand was released
            if (TargetFlaregun.m_hand != null && TargetFlaregun.m_hand != hand)
            {
                // Nothing here clears the registration; FVRUpdate and EndInteraction do that.
                TargetFlaregun.AltGrip = this;
            }

            if (TargetFlaregun.m_hingeState == Flaregun.HingeState.Open)
            {
                // Grabbing an already open barrel arms latching at once, so swinging it near
                // closed latches it without first passing ArmLatchThreshold.
                m_hasOpened = true;
                if (TargetFlaregun.Chamber != null)
                {
                    TargetFlaregun.Chamber.IsAccessible = true;
                }
            }
            else if (TargetFlaregun.m_hingeState == Flaregun.HingeState.Closing)
            {
                // Same reset from Closing as in FVRUpdate.
                TargetFlaregun.m_hingeState = Flaregun.HingeState.Open;
                TargetFlaregun.m_hingeLerp = 0f;
                m_currentAngle = 0f;
                m_angularVelocity = 0f;
                m_hasOpened = false;
                if (TargetFlaregun.Chamber != null)
                {
                    TargetFlaregun.Chamber.IsAccessible = true;
                }
            }
        }
    }

    public override void UpdateInteraction(FVRViveHand hand)
    {
        base.UpdateInteraction(hand);

        if (TargetFlaregun == null || TargetFlaregun.Hinge == null || TargetFlaregun.Hinge.parent == null)
        {
            return;
        }

        Transform parent = TargetFlaregun.Hinge.parent;
        Vector3 localAxis = GetAxisVector(TargetFlaregun.HingeAxis);
        Vector3 worldHingeAxis = parent.TransformDirection(localAxis);

        // Case 1: Loaded and Closed & Locked
        if (TargetFlaregun.m_hingeState == Flaregun.HingeState.Closed)
        {
            if (TargetFlaregun.Chamber != null)
            {
                TargetFlaregun.Chamber.IsAccessible = false;
            }

            if (CanGrabToUnlatch)
            {
                // Example: baseline -10 and current -5 give a deltaPitch of 5, which meets the
                // default 4 and unlatches.
                float currentPitch = CalculateHandPitch(hand, worldHingeAxis);

                if (!m_hasGrabPitch)
                {
                    m_initialPitch = currentPitch;
                    m_hasGrabPitch = true;
                }

                float deltaPitch = currentPitch - m_initialPitch;

                // Keep FunctionalityEnabled = true during unlatch check so firearm animation succeeds
                if (deltaPitch >= UnlatchAngleThreshold)
                {
                    // After Unlatch the state is forced Open, unarmed at angle 0, and the return
                    // leaves the hinge untouched this frame.
                    TargetFlaregun.Unlatch();
                    TargetFlaregun.m_hingeState = Flaregun.HingeState.Open;
                    TargetFlaregun.m_hingeLerp = 0f;

                    m_currentAngle = 0f;
                    m_angularVelocity = 0f;
                    m_hasOpened = false;

                    // Stop main hand from reading the grip as a forward track-back / press-check pull
                    FunctionalityEnabled = false;

                    if (TargetFlaregun.Chamber != null)
                    {
                        TargetFlaregun.Chamber.IsAccessible = true;
                    }
                    hand.Buzz(hand.Buzzer.Buzz_BeginInteraction);
                    return;
                }
            }

            // Enable main hand track-back/press-check functionality when handle pitch is normal
            FunctionalityEnabled = true;
        }
        else
        {
            // Disable main hand manipulation (track-back/press-check) while barrel is fully open to avoid fighting the hinge handle physics
            FunctionalityEnabled = false;

            // Reset a closing state back to Open so the handle keeps driving the hinge
            if (TargetFlaregun.m_hingeState == Flaregun.HingeState.Closing)
            {
                TargetFlaregun.m_hingeState = Flaregun.HingeState.Open;
                TargetFlaregun.m_hingeLerp = 0f;
                m_currentAngle = 0f;
                m_angularVelocity = 0f;
                m_hasOpened = false;
                if (TargetFlaregun.Chamber != null)
                {
                    TargetFlaregun.Chamber.IsAccessible = true;
                }
            }

            // Case 2: State is Open (Pivoting physics)
            if (TargetFlaregun.m_hingeState == Flaregun.HingeState.Open)
            {
                // Ensure chamber is always physically accessible and reloadable when barrel is pivoted open
                if (TargetFlaregun.Chamber != null)
                {
                    TargetFlaregun.Chamber.IsAccessible = true;
                }

                // Hand offset from the hinge, flattened onto the hinge's rotation plane, measured
                // from parent.forward about the hinge axis, then clamped to the stroke. With
                // RotOut -60, -75 becomes -60 and +10 becomes 0.
                Vector3 hingeToHand = hand.Input.Pos - TargetFlaregun.Hinge.position;
                hingeToHand = Vector3.ProjectOnPlane(hingeToHand, worldHingeAxis);

                float worldSignedAngle = GetSignedAngle(hingeToHand, parent.forward, worldHingeAxis);

                float rotOut = TargetFlaregun.RotOut;
                if (rotOut >= 0f)
                {
                    m_currentAngle = Mathf.Clamp(worldSignedAngle, 0f, rotOut);
                }
                else
                {
                    m_currentAngle = Mathf.Clamp(worldSignedAngle, rotOut, 0f);
                }

                // Keeps a released barrel from inheriting stale speed when the kinematic
                // simulation takes over.
                m_angularVelocity = 0f;

                SetAnimatedComponent(TargetFlaregun.Hinge, m_currentAngle, FVRPhysicalObject.InterpStyle.Rotation, TargetFlaregun.HingeAxis);
                TargetFlaregun.m_hingeLerp = Mathf.Clamp01(m_currentAngle / rotOut);

                // Dynamic ArmLatchThreshold gate (arms latching as soon as barrel swings past threshold, e.g. halfway!)
                if (Mathf.Abs(m_currentAngle) > Mathf.Abs(rotOut) * ArmLatchThreshold)
                {
                    m_hasOpened = true;
                }

                // Example: with the threshold at 4 and latching armed, swinging the barrel to 3
                // degrees latches it and buzzes both hands.
                if (m_hasOpened && Mathf.Abs(m_currentAngle) <= SnapAngleThreshold)
                {
                    SnapShutFromPhysics();
                    hand.Buzz(hand.Buzzer.Buzz_BeginInteraction);
                }
            }
        }
    }

    public override void EndInteraction(FVRViveHand hand)
    {
        base.EndInteraction(hand);
        // EndInteraction always drops the baseline and unregisters AltGrip, so the next grab
        // starts clean.
        m_hasGrabPitch = false;

        if (TargetFlaregun != null)
        {
            if (TargetFlaregun.AltGrip == this)
            {
                TargetFlaregun.AltGrip = null;
            }
        }
    }

    private float CalculateHandPitch(FVRViveHand offHand, Vector3 worldHingeAxis)
    {
        Vector3 forwardRef;
        Vector3 dirToHand;

        // With the firearm held, tilt is measured from the main hand's position against its
        // forward; otherwise it is measured from the hinge against the gun's forward. In both
        // cases it is taken about the hinge axis.
        if (TargetFlaregun.m_hand != null)
        {
            forwardRef = TargetFlaregun.m_hand.Input.Forward;
            dirToHand = offHand.Input.Pos - TargetFlaregun.m_hand.Input.Pos;
        }
        else
        {
            forwardRef = TargetFlaregun.transform.forward;
            dirToHand = offHand.Input.Pos - TargetFlaregun.Hinge.position;
        }

        return GetSignedAngle(dirToHand, forwardRef, worldHingeAxis);
    }

    private float GetSignedAngle(Vector3 from, Vector3 to, Vector3 axis)
    {
        // Both vectors are flattened onto the plane normal to the axis. The size comes from
        // Vector3.Angle (0..180), and the sign is positive on the axis-cross-to side. Example:
        // with axis up and to forward, from = right gives +90. Mathf.Sign of 0 is 1, so aligned or
        // opposite vectors count as positive.
        from = Vector3.ProjectOnPlane(from, axis).normalized;
        to = Vector3.ProjectOnPlane(to, axis).normalized;

        Vector3 cross = Vector3.Cross(axis, to);
        float sign = Mathf.Sign(Vector3.Dot(from, cross));
        float mag = Vector3.Angle(from, to);
        return mag * sign;
    }

    private Vector3 GetAxisVector(FVRPhysicalObject.Axis axis)
    {
        // X and Y map to right and up; any other value falls through to forward.
        if (axis == FVRPhysicalObject.Axis.X)
            return Vector3.right;
        else if (axis == FVRPhysicalObject.Axis.Y)
            return Vector3.up;
        else
            return Vector3.forward;
    }
}
