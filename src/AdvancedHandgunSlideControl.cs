/*
 * Adds an interactable lever to a handgun that either toggles the gun's slide lock or steps
 * through slide-tuning presets. Awake fills in missing references from the parent handgun and
 * looks up, by reflection, two non-public slide-lock methods and a non-public flag on Handgun.
 * Each simple interaction routes to ToggleSlideLock or CycleSettings. Both paths play the switch
 * sound, reposition the lever geometry through Handgun.SetAnimatedComponent and call ShowText.
 * ShowText starts a timer that FVRUpdate counts down to hide the floating text again.
 */
using System.Reflection;
using FistVR;
using UnityEngine;

[RequireComponent(typeof(Collider))]
public class AdvancedHandgunSlideControl : FVRInteractiveObject
{
	[Header("Core References")]
	[Tooltip("Reference to the parent Handgun component.")]
	public Handgun Handgun;

	[Tooltip("Reference to the HandgunSlide component.")]
	public HandgunSlide Slide;

	[Tooltip("Optional reference to AdvancedHandgunHelper for gesture sync.")]
	public AdvancedHandgunHelper Helper;

	[Tooltip("Transform of the lever to animate.")]
	[Header("Visual Configuration")]
	public Transform ControlGeo;

	[Tooltip("AudioEvent played when the lever is switched.")]
	[Header("Audio")]
	public AudioEvent AudEvent_Switch;

	[Tooltip("Slide tuning presets.")]
	public SlideControlSetting[] Settings;

	[Tooltip("Root GameObject of the floating 3D text display.")]
	[Header("UI Feedback")]
	public GameObject TextRoot;

	[Tooltip("TextMesh component displaying state text.")]
	public TextMesh TextField;

	/// <summary>
	/// Null when Handgun has no such non-public method; SetSlideLockState then writes the lock flag
	/// directly instead.
	/// </summary>
	private MethodInfo m_engageMethod;

	private MethodInfo m_disengageMethod;

	private FieldInfo m_slideLockEngagedField;

	[Tooltip("Enables verbose console logging for debugging.")]
	public bool EnableDebugLogging;

	[Tooltip("If true, this lever toggles Anton's native Mk22 Hush Puppy slide lock mechanism.")]
	[Header("Hush Puppy Slide Lock")]
	public bool EnableHushPuppyLock = true;

	[Tooltip("Visual position or rotation when the slide lock is disengaged (normal cycling).")]
	public float VisualUnlockedPosition = 0f;

	[Tooltip("Visual position or rotation when the slide lock is engaged (slide locked shut).")]
	public float VisualLockedPosition = 45f;

	[Tooltip("Axis of movement for the lever.")]
	public FVRPhysicalObject.Axis Axis;

	[Tooltip("Interpolation style for the lever.")]
	public FVRPhysicalObject.InterpStyle InterpStyle = FVRPhysicalObject.InterpStyle.Rotation;

	[Tooltip("If true, also applies slide speed and spring stiffness presets.")]
	[Header("Optional Slide Tuning")]
	public bool EnableSlideSpeedSettings;

	[Tooltip("Duration in seconds the text remains visible after toggling.")]
	public float TextDisplayDuration = 2f;

	[Tooltip("Text shown when slide lock is disengaged.")]
	public string TextUnlocked = "CYCLING (UNLOCKED)";

	[Tooltip("Text shown when slide lock is engaged.")]
	public string TextLocked = "LOCKED (HUSH PUPPY)";

	private int m_settingIndex;

	private bool m_textVisible;

	private float m_textTimer;

	public override void Awake()
	{
		base.Awake();
		if (Handgun == null)
		{
			Handgun = GetComponentInParent<Handgun>();
		}
		if (Slide == null && Handgun != null)
		{
			Slide = Handgun.Slide;
		}
		if (Helper == null && Handgun != null)
		{
			Helper = Handgun.GetComponent<AdvancedHandgunHelper>();
		}
		// Lookups that find no match return null rather than throwing, so every later use checks
		// for null first.
		m_engageMethod = typeof(Handgun).GetMethod("EngageSlideLockMechanism", BindingFlags.Instance | BindingFlags.NonPublic);
		m_disengageMethod = typeof(Handgun).GetMethod("DisEngageSlideLockMechanism", BindingFlags.Instance | BindingFlags.NonPublic);
		m_slideLockEngagedField = typeof(Handgun).GetField("m_isSlideLockMechanismEngaged", BindingFlags.Instance | BindingFlags.NonPublic);
		if (EnableHushPuppyLock && Handgun != null)
		{
			Handgun.HasSlideLockFunctionality = true;
		}
		if (TextRoot != null)
		{
			TextRoot.SetActive(false);
		}
		// With presets enabled the lever starts at preset 0's SelectorPosition, not at the
		// lock-state position.
		if (EnableSlideSpeedSettings && Settings != null && Settings.Length > 0)
		{
			ApplySetting(0);
		}
		else
		{
			UpdateVisual(GetIsSlideLockEngaged());
		}
	}

	public override void FVRUpdate()
	{
		base.FVRUpdate();
		if (m_textVisible)
		{
			m_textTimer -= Time.deltaTime;
			if (m_textTimer <= 0f)
			{
				m_textVisible = false;
				if (TextRoot != null)
				{
					TextRoot.SetActive(false);
				}
			}
		}
	}

	public override void SimpleInteraction(FVRViveHand hand)
	{
		base.SimpleInteraction(hand);
		// The slide lock wins whenever it is enabled, so presets only cycle on interaction when
		// the lock is off.
		if (EnableHushPuppyLock)
		{
			ToggleSlideLock();
		}
		else if (EnableSlideSpeedSettings && Settings != null && Settings.Length > 0)
		{
			CycleSettings();
		}
	}

	/// <summary>
	/// Returns false and changes nothing if there is no handgun or the slide is not fully forward;
	/// true means the state was flipped.
	/// </summary>
	public bool ToggleSlideLock()
	{
		if (Handgun == null)
		{
			return false;
		}
		// A missing Slide reference skips this check, so the toggle is then allowed at any slide
		// position.
		if (Slide != null && Slide.CurPos != HandgunSlide.SlidePos.Forward)
		{
			if (EnableDebugLogging)
			{
				Debug.Log("[AdvancedHandgunSlideControl] Cannot toggle slide lock: Slide is out of battery.");
			}
			return false;
		}
		SetSlideLockState(!GetIsSlideLockEngaged());
		return true;
	}

	public void SetSlideLockState(bool locked)
	{
		if (Handgun != null)
		{
			// For each direction the reflected method is preferred; the raw field write is the
			// fallback, and if neither was found the lock state is left alone while sound, visual
			// and text still update.
			if (locked)
			{
				if (m_engageMethod != null)
				{
					m_engageMethod.Invoke(Handgun, null);
				}
				else if (m_slideLockEngagedField != null)
				{
					m_slideLockEngagedField.SetValue(Handgun, true);
				}
			}
			else if (m_disengageMethod != null)
			{
				m_disengageMethod.Invoke(Handgun, null);
			}
			else if (m_slideLockEngagedField != null)
			{
				m_slideLockEngagedField.SetValue(Handgun, false);
			}
			if (AudEvent_Switch != null)
			{
				Handgun.PlayAudioAsHandling(AudEvent_Switch, transform.position);
			}
			UpdateVisual(locked);
			ShowText(locked ? TextLocked : TextUnlocked);
			if (EnableDebugLogging)
			{
				Debug.Log("[AdvancedHandgunSlideControl] Slide lock mechanism state set to: " + (locked ? "ENGAGED" : "DISENGAGED"));
			}
		}
	}

	/// <summary>
	/// Returns false when no handgun is linked, which makes ToggleSlideLock attempt to engage.
	/// </summary>
	public bool GetIsSlideLockEngaged()
	{
		if (Handgun != null)
		{
			return Handgun.IsSLideLockMechanismEngaged;
		}
		return false;
	}

	/// <summary>
	/// Advances and wraps the index; with three presets, index 2 steps to 3, which resets to 0.
	/// Callers must ensure Settings is non-empty.
	/// </summary>
	private void CycleSettings()
	{
		m_settingIndex++;
		if (m_settingIndex >= Settings.Length)
		{
			m_settingIndex = 0;
		}
		ApplySetting(m_settingIndex);
		if (AudEvent_Switch != null && Handgun != null)
		{
			Handgun.PlayAudioAsHandling(AudEvent_Switch, transform.position);
		}
		ShowText(Settings[m_settingIndex].SettingName);
	}

	private void ApplySetting(int i)
	{
		SlideControlSetting slideControlSetting = Settings[i];
		if (ControlGeo != null && Handgun != null)
		{
			// The lever pose comes from the preset here, not from the locked or unlocked visual
			// values.
			Handgun.SetAnimatedComponent(ControlGeo, slideControlSetting.SelectorPosition, InterpStyle, Axis);
		}
		if (Slide != null)
		{
			Slide.Speed_Forward = slideControlSetting.ForwardSpeed;
			Slide.Speed_Rearward = slideControlSetting.RearwardSpeed;
			Slide.Speed_Held = slideControlSetting.HeldSpeed;
			Slide.SpringStiffness = slideControlSetting.SpringStiffness;
		}
	}

	public void UpdateVisual(bool locked)
	{
		if (ControlGeo != null && Handgun != null)
		{
			Handgun.SetAnimatedComponent(ControlGeo, locked ? VisualLockedPosition : VisualUnlockedPosition, InterpStyle, Axis);
		}
	}

	/// <summary>
	/// Each call resets the timer to TextDisplayDuration, so quick repeated toggles keep the text
	/// up longer. Nothing is shown without TextRoot.
	/// </summary>
	private void ShowText(string message)
	{
		if (TextRoot != null)
		{
			if (TextField != null)
			{
				TextField.text = message;
			}
			TextRoot.SetActive(true);
			m_textVisible = true;
			m_textTimer = TextDisplayDuration;
		}
	}

	/// <summary>
	/// One preset: a display name, a lever pose value, and the speeds and spring stiffness copied
	/// onto the slide by ApplySetting.
	/// </summary>
	[System.Serializable]
	public class SlideControlSetting
	{
		public string SettingName;

		public float SelectorPosition;

		public float ForwardSpeed;

		public float RearwardSpeed;

		public float HeldSpeed;

		public float SpringStiffness;
	}
}
