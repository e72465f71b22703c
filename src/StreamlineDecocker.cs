/*
 * Decocks a Handgun while a chosen input is held, and moves either a separate decocker part or the
 * gun's own safety part to match. Update acts once per press: on the first frame the input is
 * active it decocks and poses the part as pressed, then latches _wasDecocked. When the input
 * stops, or the hand lets go, the part returns to its released pose and the latch clears.
 * CorrectInput reads a button in streamlined mode and a touchpad direction otherwise.
 */
using UnityEngine;
using FistVR;

public class StreamlineDecocker : MonoBehaviour
{
	public enum EInputType
	{
		TouchpadUp,
		TouchpadDown,
		TouchpadLeft,
		TouchpadRight
	}

	public enum EStreamlineInputType
	{
		AXButton,
		BYButton
	}

	[Header("Manual Handgun Decocker")]
	public Handgun Handgun;

	[Header("Streamlined Controls Input")]
	public EStreamlineInputType StreamlineInputType;

	[Header("Classic Controls Input")]
	public EInputType InputType;

	[Header("Standalone decocker object.")]
	public Transform Decocker;

	public FVRPhysicalObject.Axis DecockerAxis;

	public FVRPhysicalObject.InterpStyle DecockerInterpStyle;

	public float DecockerReleased;

	public float DecockerPressed;

	[Tooltip("Use this if you wanna use the safety as it is configured on the handgun itself.")]
	public bool UsesHandgunSafetyObjectInstead = false;

	private bool _wasDecocked = false;
	
	public void Update()
	{
		if (Handgun == null) return;
		FVRViveHand hand = Handgun.m_hand;
		if (hand != null && CorrectInput(hand))
		{
			if (!_wasDecocked)
			{
				Handgun.DeCockHammer(true, true);
				// With UsesHandgunSafetyObjectInstead set, the Handgun's Safety transform is posed
				// at its SafetyOn value, and Decocker is not moved.
				if(!UsesHandgunSafetyObjectInstead) Handgun.SetAnimatedComponent(Decocker, DecockerPressed, DecockerInterpStyle, DecockerAxis);
				else Handgun.SetAnimatedComponent(Handgun.Safety, Handgun.SafetyOn, Handgun.Safety_Interp, Handgun.SafetyAxis);
				_wasDecocked = true;
			}
		} else if (_wasDecocked) {
			if(!UsesHandgunSafetyObjectInstead) Handgun.SetAnimatedComponent(Decocker, DecockerReleased, DecockerInterpStyle, DecockerAxis);
			else Handgun.SetAnimatedComponent(Handgun.Safety, Handgun.SafetyOff, Handgun.Safety_Interp, Handgun.SafetyAxis);
			_wasDecocked = false;
		}
	}

	private bool CorrectInput(FVRViveHand hand)
	{
		if (hand.IsInStreamlinedMode)
		{
			switch (StreamlineInputType)
			{
			case EStreamlineInputType.AXButton:
				return hand.Input.AXButtonPressed;
			case EStreamlineInputType.BYButton:
				return hand.Input.BYButtonPressed;
			default:
				return false;
			}
		}
		switch (InputType)
		{
		case EInputType.TouchpadUp:
			return TouchpadDirPressed(hand, Vector2.up);
		case EInputType.TouchpadDown:
			return TouchpadDirPressed(hand, Vector2.down);
		case EInputType.TouchpadLeft:
			return TouchpadDirPressed(hand, Vector2.left);
		case EInputType.TouchpadRight:
			return TouchpadDirPressed(hand, Vector2.right);
		}
		return false;
	}

	/// <summary>
	/// Counts a press only when the pad deflects more than 0.2, lies within 45 degrees of dir, and
	/// is pressed now or this frame. Axes of (0.3, 0.3) have a magnitude of about 0.42 and are
	/// exactly 45 degrees from both up and right, so both Up and Right match on that diagonal.
	/// </summary>
	private bool TouchpadDirPressed(FVRViveHand hand, Vector2 dir)
	{
		Vector2 touchpadAxes = hand.Input.TouchpadAxes;
		if (touchpadAxes.magnitude <= 0.2f)
		{
			return false;
		}
		float angle = Vector2.Angle(touchpadAxes, dir);
		if (angle > 45f)
		{
			return false;
		}
		if (!hand.Input.TouchpadDown && !hand.Input.TouchpadPressed)
		{
			return false;
		}
		return true;
	}
}
