/*
 * Lets a second hand open and close the pistol's break-open barrels, replacing the Derringer's
 * native kick-out with a barrel that starts closed and is then swung by this component. At Awake
 * the latch's closed and open positions are worked out in the hinge parent's space. While the grip
 * is held, the hand's distance along the line between those two positions drives the hinge angle.
 * While it is not held, a small integrator swings the hinge under gravity and the frame hand's
 * jerks and twists. Both paths share m_currentAngle, the m_hasOpened arming flag and the one-shot
 * ejection flag, and both close through SnapShutFromPhysics.
 */
using UnityEngine;
using FistVR;

/// <summary>
/// An alternate grip on the barrel assembly that becomes the Derringer's AltGrip only while another
/// hand holds the frame; otherwise it is the handle for moving the hinge.
/// </summary>
public class DerringerBarrelLatch : FVRAlternateGrip
{
    [Header("Derringer Reference")]
    [Tooltip("Reference to the parent Derringer. Automatically resolved from parent if unassigned.")]
    public Derringer TargetDerringer;

    [Header("Manual Snap Thresholds")]
    [Tooltip("Fraction of the closing stroke required to snap the breach shut via hand position (0 to 1).")]
    public float SnapThreshold = 0.75f;

    [Tooltip("Hand speed along the closing direction in meters per second required to snap shut via hand motion.")]
    public float SnapVelocityThreshold = 1.2f;
    
    /// <summary>
    /// In the held path a closing fraction at or below this value arms latching. In the kinematic
    /// path the barrel arms once its offset from closed exceeds this fraction of the hinge range,
    /// so 0.4 with a 60 degree range arms past 24 degrees.
    /// </summary>
    [Tooltip("Fraction of the stroke the barrel must open past to arm latching again (0 = fully open, 1 = fully closed).")]
    public float ArmLatchThreshold = 0.4f;

    [Header("Auto Ejection Configuration")]
    [Tooltip("If true, auto-ejection only ejects spent casings. If false, it ejects both live and spent rounds like native Derringer.")]
    public bool AutoEjectOnlySpent = true;

    [Header("Kinematic Gravity and Inertia")]
    [Tooltip("Enables simulated gravity and wrist-flick swinging without using rigidbodies or hinge joints.")]
    public bool UseKinematicPhysics = true;

    [Tooltip("Strength of gravity pulling on the barrel.")]
    public float GravityStrength = 2800f;

    [Tooltip("Sensitivity to wrist flicks and arm jerks for snapping the barrel shut.")]
    public float FlickSensitivity = 30f;

    [Tooltip("Rotational drag/damping on the barrel swing.")]
    public float AngularDamping = 5.5f;

    [Tooltip("Bounciness when the barrel swings open and hits HingeValues.y.")]
    public float StopBounciness = 0.02f;

    /// <summary>
    /// These positions are in the hinge parent's space and are fixed in Awake. The held path
    /// projects the hand onto the straight chord from m_openLocalPos to m_closedLocalPos, which has
    /// direction m_closingDir and length m_travelDist.
    /// </summary>
    private Vector3 m_closedLocalPos;
    private Vector3 m_openLocalPos;
    private Vector3 m_closingDir;
    private float m_travelDist;
    /// <summary>
    /// Snapping shut is allowed only after this is set, so a barrel that has only just kicked out
    /// cannot relatch at once.
    /// </summary>
    private bool m_hasOpened = false;
    /// <summary>
    /// The hinge angle in HingeValues units, where x is closed and y is fully open, together with
    /// its rate for the kinematic integrator.
    /// </summary>
    private float m_currentAngle;
    private float m_angularVelocity;
    /// <summary>
    /// The frame hand's velocity from the previous frame (zero with no frame hand), kept so that
    /// acceleration can be taken as a finite difference.
    /// </summary>
    private Vector3 m_lastHandVel;

    /// <summary>
    /// Limits auto-ejection to one pass per opening; it is cleared on kick-out and on closing.
    /// </summary>
    private bool m_hasAutoEjected = false;

    /// <summary>
    /// Resolves the Derringer and precomputes the open and closed geometry used by the held path.
    /// </summary>
    public override void Awake()
    {
        base.Awake();
        if (TargetDerringer == null)
        {
            TargetDerringer = GetComponentInParent<Derringer>();
        }

        if (TargetDerringer != null && TargetDerringer.Hinge != null && TargetDerringer.Hinge.parent != null)
        {
            Transform parent = TargetDerringer.Hinge.parent;
            // The latch's position at Awake is taken as closed, so the barrel must be shut when
            // this runs.
            Vector3 localPos = parent.InverseTransformPoint(transform.position); // Closed local position
            
            float angleDelta = TargetDerringer.HingeValues.y - TargetDerringer.HingeValues.x;
            Vector3 axisVec = GetAxisVector(TargetDerringer.Hinge_Axis);
            
            Quaternion rotation = Quaternion.AngleAxis(angleDelta, axisVec);
            Vector3 hingePos = TargetDerringer.Hinge.localPosition;
            // Rotates the closed point about the hinge pivot through the full hinge range. For
            // example, a range of 60 degrees swings a point 0.1 m from the pivot along a 0.1 m
            // chord.
            Vector3 openLocalPos = hingePos + rotation * (localPos - hingePos);
            
            m_closedLocalPos = localPos;
            m_openLocalPos = openLocalPos;
            
            Vector3 delta = m_closedLocalPos - m_openLocalPos;
            m_travelDist = delta.magnitude;
            
            if (m_travelDist > 0.0001f)
            {
                m_closingDir = delta.normalized;
            }
            else
            {
                // A degenerate chord keeps a non-zero direction so that later dot products stay
                // defined.
                m_closingDir = Vector3.up;
            }
        }
    }

    /// <summary>
    /// Keeps AltGrip ownership current, converts native kick-outs into this component's open state,
    /// and swings a released barrel every frame.
    /// </summary>
    public override void FVRUpdate()
    {
        base.FVRUpdate();
        if (TargetDerringer == null || TargetDerringer.Hinge == null || TargetDerringer.Hinge.parent == null) return;

        if (IsHeld)
        {
            if (m_hand != null)
            {
                // Two-handed hold: while the frame is in another hand this grip steadies the gun,
                // and otherwise it gives up the AltGrip slot.
                if (TargetDerringer.m_hand != null && TargetDerringer.m_hand != m_hand)
                {
                    if (TargetDerringer.AltGrip != this)
                    {
                        TargetDerringer.AltGrip = this;
                    }
                }
                else
                {
                    if (TargetDerringer.AltGrip == this)
                    {
                        TargetDerringer.AltGrip = null;
                    }
                }
            }
        }

        // The native kick-out animation is cut short. The barrel is put in the Open state at the
        // closed angle with zero speed, so it only opens through gravity, flicks or the hand.
        if (TargetDerringer.m_hingeState == Derringer.HingeState.KickOut)
        {
            TargetDerringer.m_hingeState = Derringer.HingeState.Open;
            TargetDerringer.m_hingeLerp = 0f;
            m_currentAngle = TargetDerringer.HingeValues.x;
            m_angularVelocity = 0f;
            m_hasOpened = false;
            m_hasAutoEjected = false;
            SetChambersAccessible(true);
            TargetDerringer.PlayAudioEvent(FirearmAudioEventType.BreachOpen);
        }

        // Free swinging runs only when this grip is released; while it is held, UpdateInteraction
        // sets the angle directly.
        if (TargetDerringer.m_hingeState == Derringer.HingeState.Open && !IsHeld && UseKinematicPhysics)
        {
            SimulateKinematicPhysics();
        }

        // Recorded every frame, so the first simulated frame after the barrel was held or shut, or
        // the frame hand was away, takes its difference from the frame before and not an old one.
        m_lastHandVel = TargetDerringer.m_hand != null ? TargetDerringer.m_hand.Input.VelLinearWorld : Vector3.zero;
    }

    /// <summary>
    /// Semi-implicit Euler integration of the hinge angle: the torque changes the velocity, damping
    /// scales it down, and the velocity moves the angle, which is then clamped at both ends.
    /// </summary>
    private void SimulateKinematicPhysics()
    {
        float delta = Time.deltaTime;
        // Skips paused or near-zero frames, which would otherwise divide the hand velocity change
        // by almost nothing.
        if (delta <= 0.0001f) return;

        Transform parent = TargetDerringer.Hinge.parent;
        Vector3 axisVec = GetAxisVector(TargetDerringer.Hinge_Axis);
        Vector3 worldAxis = parent.TransformDirection(axisVec);
        
        float hingeValRange = TargetDerringer.HingeValues.y - TargetDerringer.HingeValues.x;
        float currentOffset = m_currentAngle - TargetDerringer.HingeValues.x;
        
        Quaternion currentRot = Quaternion.AngleAxis(currentOffset, worldAxis);
        // The Derringer's forward turned by the current opening offset approximates the barrel's
        // pointing direction.
        Vector3 barrelWorldForward = currentRot * TargetDerringer.transform.forward;
        
        Vector3 tangentAccel = Vector3.Cross(barrelWorldForward, Vector3.down);
        // The axis component of forward crossed with down acts as the gravity torque. It is in
        // the hinge's own rotation sense, the one m_currentAngle moves in, whichever way
        // HingeValues run.
        float gravityTorque = Vector3.Dot(worldAxis, tangentAccel);
        
        float flickTorque = 0f;
        float jerkTorque = 0f;

        if (TargetDerringer.m_hand != null)
        {
            Vector3 handVelWorld = TargetDerringer.m_hand.Input.VelLinearWorld;
            Vector3 handAngWorld = TargetDerringer.m_hand.Input.VelAngularWorld;

            // For example, a hand velocity change of 0.05 m/s over 0.011 s gives about 4.5 m/s² of
            // acceleration, and the barrel feels the opposite of this as an inertial push.
            Vector3 handAccel = (handVelWorld - m_lastHandVel) / delta;

            Vector3 inertialReaction = -handAccel;
            Vector3 tangentInertial = Vector3.Cross(barrelWorldForward, inertialReaction);
            jerkTorque = Vector3.Dot(worldAxis, tangentInertial);

            // A twist of the frame hand about the hinge axis pushes the barrel the opposite way;
            // it is weighted by 50 before FlickSensitivity is applied.
            flickTorque = -Vector3.Dot(worldAxis, handAngWorld);
        }

        // For example, a gravity term of 0.5 gives 1400 at the default strength, while a flick
        // term of 1 adds 1 × 50 × 30 = 1500.
        float totalTorque = (gravityTorque * GravityStrength) + ((jerkTorque + flickTorque * 50f) * FlickSensitivity);

        m_angularVelocity += totalTorque * delta;
        // Each frame removes AngularDamping × dt of the speed, which is about 6% at 5.5 and 90 Hz.
        m_angularVelocity -= m_angularVelocity * AngularDamping * delta;
        m_currentAngle += m_angularVelocity * delta;

        float minAngle = Mathf.Min(TargetDerringer.HingeValues.x, TargetDerringer.HingeValues.y);
        float maxAngle = Mathf.Max(TargetDerringer.HingeValues.x, TargetDerringer.HingeValues.y);

        // The two branches mirror each other so that either ordering of HingeValues works. In
        // both, the open end clamps and bounces, and the closed end latches if armed and otherwise
        // stops.
        if (hingeValRange > 0f)
        {
            if (m_currentAngle >= maxAngle)
            {
                m_currentAngle = maxAngle;
                if (m_angularVelocity > 0f)
                {
                    // The swing reverses at StopBounciness of its speed; at 0.02 a swing of 300
                    // comes back at −6.
                    m_angularVelocity = -m_angularVelocity * StopBounciness;
                }
                m_hasOpened = true;
            }
            else if (m_currentAngle <= minAngle)
            {
                // Reaching the closed stop after arming latches the barrel and ends the frame
                // before any open-state writes below.
                if (m_hasOpened)
                {
                    SnapShutFromPhysics();
                    return;
                }
                else
                {
                    m_currentAngle = minAngle;
                    m_angularVelocity = 0f;
                }
            }
        }
        else
        {
            if (m_currentAngle <= minAngle)
            {
                m_currentAngle = minAngle;
                if (m_angularVelocity < 0f)
                {
                    m_angularVelocity = -m_angularVelocity * StopBounciness;
                }
                m_hasOpened = true;
            }
            else if (m_currentAngle >= maxAngle)
            {
                if (m_hasOpened)
                {
                    SnapShutFromPhysics();
                    return;
                }
                else
                {
                    m_currentAngle = maxAngle;
                    m_angularVelocity = 0f;
                }
            }
        }

        // This uses the offset from the start of the frame, before integration, so arming lags the
        // clamp by one frame.
        if (Mathf.Abs(currentOffset) > Mathf.Abs(hingeValRange) * ArmLatchThreshold)
        {
            m_hasOpened = true;
        }

        // The ratio is 0 when closed and 1 when fully open, clamped because the offset is also
        // from before integration.
        float normalizedLerp = Mathf.Clamp01(currentOffset / hingeValRange);
        TargetDerringer.m_hingeLerp = normalizedLerp;
        SetChambersAccessible(true);
        
        TargetDerringer.SetAnimatedComponent(TargetDerringer.Hinge, m_currentAngle, TargetDerringer.Hinge_InterpStyle, TargetDerringer.Hinge_Axis);
        
        UpdateSecondaryComponents(normalizedLerp);
        CheckAutoEjection();
    }

    /// <summary>
    /// The single closing routine for both paths. It latches the Derringer, puts the hinge and its
    /// secondary parts at closed, resets all per-opening state, locks the chambers and gives the
    /// frame hand a buzz.
    /// </summary>
    private void SnapShutFromPhysics()
    {
        TargetDerringer.Latch();
        TargetDerringer.m_hingeLerp = 0f;
        TargetDerringer.m_hingeState = Derringer.HingeState.Closed;
        TargetDerringer.SetAnimatedComponent(TargetDerringer.Hinge, TargetDerringer.HingeValues.x, TargetDerringer.Hinge_InterpStyle, TargetDerringer.Hinge_Axis);
        
        m_currentAngle = TargetDerringer.HingeValues.x;
        m_angularVelocity = 0f;
        m_hasOpened = false;
        m_hasAutoEjected = false;
        SetChambersAccessible(false);
        UpdateSecondaryComponents(0f);
        
        TargetDerringer.PlayAudioEvent(FirearmAudioEventType.BreachClose);
        
        if (TargetDerringer.m_hand != null)
        {
            TargetDerringer.m_hand.Buzz(TargetDerringer.m_hand.Buzzer.Buzz_BeginInteraction);
        }
    }

    /// <summary>
    /// Grabbing an already open barrel arms it at once, so a push can close it without first
    /// opening it further.
    /// </summary>
    public override void BeginInteraction(FVRViveHand hand)
    {
        base.BeginInteraction(hand);
        if (TargetDerringer == null) return;

        if (TargetDerringer.m_hand != null && TargetDerringer.m_hand != hand)
        {
            TargetDerringer.AltGrip = this;
        }

        if (TargetDerringer.m_hingeState == Derringer.HingeState.Open)
        {
            m_hasOpened = true; 
            SetChambersAccessible(true);
        }
        else if (TargetDerringer.m_hingeState == Derringer.HingeState.KickOut)
        {
            TargetDerringer.m_hingeState = Derringer.HingeState.Open;
            TargetDerringer.m_hingeLerp = 0f;
            m_currentAngle = TargetDerringer.HingeValues.x;
            m_angularVelocity = 0f;
            m_hasOpened = false;
            m_hasAutoEjected = false;
            SetChambersAccessible(true);
            TargetDerringer.PlayAudioEvent(FirearmAudioEventType.BreachOpen);
        }
    }

    /// <summary>
    /// While closed this behaves as an ordinary alternate grip. While open it takes over the hinge
    /// and sets its angle from the hand's position each frame.
    /// </summary>
    public override void UpdateInteraction(FVRViveHand hand)
    {
        base.UpdateInteraction(hand);
        if (TargetDerringer == null || TargetDerringer.Hinge == null || TargetDerringer.Hinge.parent == null) return;

        if (TargetDerringer.m_hingeState == Derringer.HingeState.Closed)
        {
            if (TargetDerringer.m_hand != null && TargetDerringer.m_hand != hand) TargetDerringer.AltGrip = this;
            FunctionalityEnabled = true;
            SetChambersAccessible(false);
            return;
        }

        // The grip's normal alternate-grip behaviour is switched off while the barrel is being
        // moved.
        FunctionalityEnabled = false;

        if (TargetDerringer.m_hingeState == Derringer.HingeState.KickOut)
        {
            TargetDerringer.m_hingeState = Derringer.HingeState.Open;
            TargetDerringer.m_hingeLerp = 0f;
            m_currentAngle = TargetDerringer.HingeValues.x;
            m_angularVelocity = 0f;
            m_hasOpened = false;
            m_hasAutoEjected = false;
            SetChambersAccessible(true);
            TargetDerringer.PlayAudioEvent(FirearmAudioEventType.BreachOpen);
        }

        if (TargetDerringer.m_hingeState == Derringer.HingeState.Open)
        {
            SetChambersAccessible(true);

            Transform parent = TargetDerringer.Hinge.parent;
            Vector3 handLocalPos = parent.InverseTransformPoint(hand.Input.Pos);
            
            Vector3 vectorToHand = handLocalPos - m_openLocalPos;
            float projectedDist = Vector3.Dot(vectorToHand, m_closingDir);
            // This is the hand's fraction of the way from open to closed. For example, with a
            // travel of 0.1 m and the hand 0.08 m along, it is 0.8.
            float normalized = Mathf.Clamp01(projectedDist / m_travelDist);

            if (normalized <= ArmLatchThreshold)
            {
                m_hasOpened = true;
            }

            Vector3 handVelLocal = parent.InverseTransformDirection(hand.Input.VelLinearWorld);
            float projectedVel = Vector3.Dot(handVelLocal, m_closingDir);
            
            // The angle runs from HingeValues.y at fraction 0 to x at fraction 1, so the hinge
            // lerp is the reverse fraction.
            float visualAngle = Mathf.Lerp(TargetDerringer.HingeValues.y, TargetDerringer.HingeValues.x, normalized);
            
            m_currentAngle = visualAngle; 
            m_angularVelocity = 0f;

            float visualLerp = 1f - normalized;
            TargetDerringer.m_hingeLerp = visualLerp;
            
            TargetDerringer.SetAnimatedComponent(TargetDerringer.Hinge, visualAngle, TargetDerringer.Hinge_InterpStyle, TargetDerringer.Hinge_Axis);
            
            UpdateSecondaryComponents(visualLerp);
            CheckAutoEjection();

            // Closing needs arming plus either the position threshold (0.8 ≥ 0.75 closes) or a
            // push toward closed of at least SnapVelocityThreshold once past 15% of the stroke.
            if (m_hasOpened && ((normalized >= SnapThreshold) || (projectedVel >= SnapVelocityThreshold && normalized > 0.15f)))
            {
                SnapShutFromPhysics();
                // This buzz goes to the latch hand; SnapShutFromPhysics has already buzzed the
                // frame hand.
                hand.Buzz(hand.Buzzer.Buzz_BeginInteraction);
            }
        }
    }

    /// <summary>
    /// Releases the AltGrip slot only if this grip holds it.
    /// </summary>
    public override void EndInteraction(FVRViveHand hand)
    {
        base.EndInteraction(hand);
        if (TargetDerringer != null)
        {
            if (TargetDerringer.AltGrip == this)
            {
                TargetDerringer.AltGrip = null;
            }
        }
    }

    /// <summary>
    /// Moves the latch piece and extractor with the hinge, where lerp 0 gives their x values
    /// (closed) and 1 gives their y values.
    /// </summary>
    private void UpdateSecondaryComponents(float lerp)
    {
        if (TargetDerringer == null) return;

        if (TargetDerringer.HasLatchPiece && TargetDerringer.LatchPiece != null)
        {
            float latchAng = Mathf.Lerp(TargetDerringer.LatchValues.x, TargetDerringer.LatchValues.y, lerp);
            TargetDerringer.SetAnimatedComponent(TargetDerringer.LatchPiece, latchAng, TargetDerringer.Latch_InterpStyle, TargetDerringer.Latch_Axis);
        }
        if (TargetDerringer.HasExtractor && TargetDerringer.Extractor != null)
        {
            float extAng = Mathf.Lerp(TargetDerringer.Extractor_Values.x, TargetDerringer.Extractor_Values.y, lerp);
            TargetDerringer.SetAnimatedComponent(TargetDerringer.Extractor, extAng, TargetDerringer.Extractor_InterpStyle, TargetDerringer.Extractor_Axis);
        }
    }

    private void CheckAutoEjection()
    {
        // Runs at most once per opening, and only after arming, so cases are thrown when the
        // barrel is well open and not at the first crack.
        if (m_hasAutoEjected || !m_hasOpened || TargetDerringer == null || !TargetDerringer.DoesAutoEjectRounds || TargetDerringer.Barrels == null) return;

        // The flag is set before the loop, so an opening with nothing to eject still uses up its
        // one pass.
        m_hasAutoEjected = true;
        bool ejectedAny = false;

        for (int i = 0; i < TargetDerringer.Barrels.Count; i++)
        {
            if (TargetDerringer.Barrels[i] != null && TargetDerringer.Barrels[i].Chamber != null)
            {
                FVRFireArmChamber ch = TargetDerringer.Barrels[i].Chamber;
                if (ch.IsFull)
                {
                    if (!AutoEjectOnlySpent || ch.IsSpent)
                    {
                        ejectedAny = true;
                        Vector3 ang = UnityEngine.Random.onUnitSphere * 10f;
                        // Each round leaves 3 cm behind the chamber mouth at 0.3 m/s to the rear,
                        // spinning about a random axis at magnitude 10.
                        ch.EjectRound(ch.transform.position + ch.transform.forward * -0.03f, ch.transform.forward * -0.3f, ang, false);
                    }
                }
            }
        }

        if (ejectedAny)
        {
            TargetDerringer.PlayAudioEvent(FirearmAudioEventType.MagazineEjectRound, 1f);
        }
    }

    /// <summary>
    /// Opens or locks every chamber for loading by hand; manual chambering is switched on in both
    /// cases, so IsAccessible alone decides.
    /// </summary>
    private void SetChambersAccessible(bool accessible)
    {
        if (TargetDerringer != null && TargetDerringer.Barrels != null)
        {
            for (int i = 0; i < TargetDerringer.Barrels.Count; i++)
            {
                if (TargetDerringer.Barrels[i] != null && TargetDerringer.Barrels[i].Chamber != null)
                {
                    TargetDerringer.Barrels[i].Chamber.IsAccessible = accessible;
                    TargetDerringer.Barrels[i].Chamber.IsManuallyChamberable = true;
                }
            }
        }
    }

    /// <summary>
    /// Maps the hinge axis enum to a local unit vector, with any value other than X or Y treated as
    /// Z.
    /// </summary>
    private Vector3 GetAxisVector(FVRPhysicalObject.Axis axis)
    {
        if (axis == FVRPhysicalObject.Axis.X) return Vector3.right;
        if (axis == FVRPhysicalObject.Axis.Y) return Vector3.up;
        return Vector3.forward;
    }
}
