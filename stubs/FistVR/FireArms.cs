// Stand-in for the game's firearms (FistVR): a handgun with its slide, a break-open derringer and a
// flare gun, chambers, muzzle devices and audio. Written from the mod's calls; not the game.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FistVR
{
    public enum FireArmRoundType
    {
    }

    public enum FirearmAudioEventType
    {
        TriggerReset,
        BreachOpen,
        BreachClose,
        MagazineEjectRound,
        FireSelector
    }

    public class AudioEvent
    {
    }

    public class FVRFireArmRecoilProfile
    {
    }

    public class FVRFirearmAudioSet
    {
    }

    public class FVRFireArmMagazine
    {
    }

    public class MuzzleDevice : MonoBehaviour
    {
        public Transform Muzzle;
    }

    public class FVRFireArmChamber : MonoBehaviour
    {
        public bool IsFull;
        public bool IsSpent;
        public bool IsAccessible;
        public bool IsManuallyChamberable;
        public FireArmRoundType RoundType;

        /// <summary>
        /// This stub only clears the two flags and returns nothing; the game's chamber also spawns
        /// the ejected round at the given position with the given velocities.
        /// </summary>
        public void EjectRound(Vector3 position, Vector3 velocity, Vector3 angularVelocity, bool ignoreCollisions)
        {
            IsFull = false;
            IsSpent = false;
        }
    }

    public class FVRFireArm : FVRPhysicalObject
    {
        public FireArmRoundType RoundType;
        public FVRFireArmRecoilProfile RecoilProfile;
        public FVRFireArmRecoilProfile RecoilProfileStocked;
        public FVRFirearmAudioSet AudioClipSet;
        public List<MuzzleDevice> MuzzleDevices = new List<MuzzleDevice>();
        public readonly List<FirearmAudioEventType> AudioEvents = new List<FirearmAudioEventType>();

        /// <summary>
        /// Only records the event type in AudioEvents; the game's firearm plays the matching sound
        /// from its audio set.
        /// </summary>
        public void PlayAudioEvent(FirearmAudioEventType eType, float pitchMod = 1f) { AudioEvents.Add(eType); }

        public void PlayAudioAsHandling(AudioEvent ev, Vector3 pos) { SM.PlayGenericSound(ev, pos); }
    }

    public class HandgunSlide : MonoBehaviour
    {
        public enum SlidePos
        {
            Forward,
            Back,
            LockedBack
        }

        public SlidePos CurPos;
        /// <summary>1 with the slide forward, 0 at the slide lock.</summary>
        public float SlideLerp = 1f;
        public float Speed_Forward;
        public float Speed_Rearward;
        public float Speed_Held;
        public float SpringStiffness;

        public float GetSlideLerpBetweenLockAndFore() { return SlideLerp; }
    }

    public class Handgun : FVRFireArm
    {
        public HandgunSlide Slide;
        public FVRFireArmMagazine Magazine;
        public Transform Hammer;
        public Transform Trigger;
        public float TriggerUnheld;
        public float TriggerHeld;
        public InterpStyle TriggerInterp = InterpStyle.Rotation;
        public Axis TriggerAxis;
        public float TriggerBreakThreshold = 0.85f;
        public float TriggerResetThreshold = 0.4f;
        public bool HasTriggerReset = true;
        public Transform Safety;
        public float SafetyOff;
        public float SafetyOn;
        public InterpStyle Safety_Interp = InterpStyle.Rotation;
        public Axis SafetyAxis;
        public bool HasSafety;
        public bool HasSafetyControl;
        public bool HasSlideReleaseControl;
        public bool HasFireSelector;
        public int FireSelectorModeCount = 2;
        public int FireSelectorModeIndex;
        public bool HasMagazineSafety;
        public bool HasSlideLockFunctionality;
        public bool IsSlideLockPushedUp;
        public bool IsSlideLockHeldDown;
        public int ShotsFired;

        // The mod reads and writes these private fields by reflection.
#pragma warning disable 0414
        private bool m_isHammerCocked;
        private float m_hammerDALerp;
        private float m_triggerFloat;
        private bool m_isSeerReady = true;
#pragma warning restore 0414
        private bool m_isSafetyEngaged;
        private bool m_isSlideLockMechanismEngaged;

        public bool IsSafetyEngaged { get { return m_isSafetyEngaged; } }

        public bool IsSLideLockMechanismEngaged { get { return m_isSlideLockMechanismEngaged; } }

        public override void FVRUpdate()
        {
            base.FVRUpdate();
            m_triggerFloat = m_hand != null ? m_hand.Input.TriggerFloat : 0f;
            if (!m_isHammerCocked) m_hammerDALerp = Mathf.Clamp01(m_triggerFloat / TriggerBreakThreshold);
            if (m_triggerFloat <= TriggerResetThreshold)
            {
                HasTriggerReset = true;
                m_isSeerReady = true;
            }
            else if (m_triggerFloat >= TriggerBreakThreshold && HasTriggerReset && m_isSeerReady)
            {
                // A pull through the break cocks an uncocked hammer (double action) and fires.
                CockHammer(false);
                ReleaseSeer();
            }
            if (IsSlideLockHeldDown)
            {
                EngageSlideLockMechanism();
                IsSlideLockHeldDown = false;
            }
            if (IsSlideLockPushedUp)
            {
                DisEngageSlideLockMechanism();
                IsSlideLockPushedUp = false;
            }
        }

        private void EngageSlideLockMechanism() { m_isSlideLockMechanismEngaged = true; }

        private void DisEngageSlideLockMechanism() { m_isSlideLockMechanismEngaged = false; }

        public void CockHammer(bool isManual) { m_isHammerCocked = true; }

        public void DeCockHammer(bool isManual, bool isLoud) { m_isHammerCocked = false; }

        /// <summary>A cocked hammer fires; the slide then cocks it again, and the seer and the trigger
        /// wait for a reset.</summary>
        public void ReleaseSeer()
        {
            if (!m_isHammerCocked) return;
            ShotsFired++;
            m_isSeerReady = false;
            HasTriggerReset = false;
        }

        public bool IsSlideCatchEngaged() { return Slide != null && Slide.CurPos == HandgunSlide.SlidePos.LockedBack; }

        public void DropSlideRelease()
        {
            if (!IsSlideCatchEngaged()) return;
            Slide.CurPos = HandgunSlide.SlidePos.Forward;
            Slide.SlideLerp = 1f;
        }

        public void CycleFireSelector() { FireSelectorModeIndex = (FireSelectorModeIndex + 1) % FireSelectorModeCount; }

        public void ToggleSafety() { m_isSafetyEngaged = !m_isSafetyEngaged; }
    }

    public class Derringer : FVRFireArm
    {
        public enum HingeState
        {
            Closed,
            KickOut,
            Open
        }

        [Serializable]
        public class DerringerBarrel
        {
            public FVRFireArmChamber Chamber;
            public Transform MuzzlePoint;
        }

        public Transform Hinge;
        public Vector2 HingeValues;
        public Axis Hinge_Axis;
        public InterpStyle Hinge_InterpStyle = InterpStyle.Rotation;
        public HingeState m_hingeState;
        public float m_hingeLerp;
        public bool HasLatchPiece;
        public Transform LatchPiece;
        public Vector2 LatchValues;
        public InterpStyle Latch_InterpStyle = InterpStyle.Rotation;
        public Axis Latch_Axis;
        public bool HasExtractor;
        public Transform Extractor;
        public Vector2 Extractor_Values;
        public InterpStyle Extractor_InterpStyle = InterpStyle.Translate;
        public Axis Extractor_Axis = Axis.Z;
        public bool DoesAutoEjectRounds = true;
        public List<DerringerBarrel> Barrels = new List<DerringerBarrel>();
        public int m_curBarrel;
        public bool DoesHammerIterateBarrel = true;

        public void IterateBarrel() { m_curBarrel = (m_curBarrel + 1) % Barrels.Count; }

        public void Latch() { m_hingeState = HingeState.Closed; }
    }

    public class Flaregun : FVRFireArm
    {
        public enum HingeState
        {
            Closed,
            Open,
            Closing
        }

        public Transform Hinge;
        public Axis HingeAxis;
        public float RotOut = 60f;
        public HingeState m_hingeState;
        public float m_hingeLerp;
        public bool CanUnlatch = true;
        public FVRFireArmChamber Chamber;

        public void Latch() { m_hingeState = HingeState.Closed; }

        public void Unlatch() { m_hingeState = HingeState.Open; }
    }
}
