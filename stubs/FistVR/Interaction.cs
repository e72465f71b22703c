// Stand-in for the game's interaction types (FistVR): hands with their controller input and buzzes,
// interactive and physical objects, alternate grips. Written from the mod's calls; not the game.
using System.Collections.Generic;
using UnityEngine;

namespace FistVR
{
    /// <summary>A controller hand. Its host sets the Pressed fields and the analog values; the hand
    /// works out the Down and Up edges each frame, before other scripts run.</summary>
    [DefaultExecutionOrder(-100)]
    public class FVRViveHand : MonoBehaviour
    {
        public bool IsInStreamlinedMode;
        public HandInput Input = new HandInput();
        public HandBuzzer Buzzer = new HandBuzzer();
        public readonly List<string> Buzzes = new List<string>();

        /// <summary>
        /// Only records the profile name; the game's hand plays a haptic pulse on the controller.
        /// </summary>
        public void Buzz(string profile) { Buzzes.Add(profile); }

        private void Update() { Input.UpdateEdges(); }
    }

    public class HandInput
    {
        public bool TouchpadPressed;
        public bool TouchpadDown;
        public bool TouchpadUp;
        public Vector2 TouchpadAxes;
        public bool BYButtonPressed;
        public bool BYButtonDown;
        public bool BYButtonUp;
        public bool AXButtonPressed;
        public float TriggerFloat;
        public bool TriggerPressed;
        public bool TriggerDown;
        public Vector3 Pos;
        public Vector3 Forward = Vector3.forward;
        public Vector3 VelLinearWorld;
        public Vector3 VelAngularWorld;

        private bool m_wasTouchpad;
        private bool m_wasBY;
        private bool m_wasTrigger;

        internal void UpdateEdges()
        {
            TouchpadDown = TouchpadPressed && !m_wasTouchpad;
            TouchpadUp = !TouchpadPressed && m_wasTouchpad;
            BYButtonDown = BYButtonPressed && !m_wasBY;
            BYButtonUp = !BYButtonPressed && m_wasBY;
            TriggerDown = TriggerPressed && !m_wasTrigger;
            m_wasTouchpad = TouchpadPressed;
            m_wasBY = BYButtonPressed;
            m_wasTrigger = TriggerPressed;
        }
    }

    public class HandBuzzer
    {
        /// <summary>
        /// Profiles are plain strings here, so a recorded buzz can be checked by name; the game's
        /// are haptic profile objects.
        /// </summary>
        public string Buzz_BeginInteraction = "BeginInteraction";
        public string Buzz_OnHoverInventorySlot = "OnHoverInventorySlot";
        public string Buzz_GunShot = "GunShot";
    }

    /// <summary>Its frame update runs UpdateInteraction with the holding hand, then FVRUpdate.</summary>
    public class FVRInteractiveObject : MonoBehaviour
    {
        public FVRViveHand m_hand;
        public bool IsHeld;

        public virtual void Awake() { }

        private void Update()
        {
            if (IsHeld) UpdateInteraction(m_hand);
            FVRUpdate();
        }

        public virtual void FVRUpdate() { }

        public virtual void BeginInteraction(FVRViveHand hand)
        {
            m_hand = hand;
            IsHeld = true;
        }

        public virtual void UpdateInteraction(FVRViveHand hand) { }

        public virtual void EndInteraction(FVRViveHand hand)
        {
            m_hand = null;
            IsHeld = false;
        }

        public virtual void SimpleInteraction(FVRViveHand hand) { }

        /// <summary>Writes val on one axis of the local position or the local Euler angles.</summary>
        public void SetAnimatedComponent(Transform t, float val, FVRPhysicalObject.InterpStyle interp, FVRPhysicalObject.Axis axis)
        {
            if (interp == FVRPhysicalObject.InterpStyle.Translate)
            {
                Vector3 pos = t.localPosition;
                pos[(int)axis] = val;
                t.localPosition = pos;
            }
            else
            {
                Vector3 rot = t.localEulerAngles;
                rot[(int)axis] = val;
                t.localEulerAngles = rot;
            }
        }
    }

    public class FVRPhysicalObject : FVRInteractiveObject
    {
        public enum InterpStyle
        {
            Translate,
            Rotation
        }

        public enum Axis
        {
            X,
            Y,
            Z
        }

        public Rigidbody RootRigidbody;
        public Rigidbody[] DependantRBs;
        public FVRAlternateGrip AltGrip;
        public bool IsKinematicLocked;

        public override void Awake()
        {
            base.Awake();
            RootRigidbody = GetComponent<Rigidbody>();
        }

        public void SetIsKinematicLocked(bool isLocked) { IsKinematicLocked = isLocked; }
    }

    public class FVRAlternateGrip : FVRInteractiveObject
    {
        public bool FunctionalityEnabled = true;
    }

    public class FVRQuickBeltSlot : MonoBehaviour
    {
        public FVRPhysicalObject CurObject;
    }
}
