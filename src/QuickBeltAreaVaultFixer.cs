using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using FistVR;
using OpenScripts2;
using UnityEngine;

/// <summary>
/// Negative order runs this before scripts at the default order.
/// </summary>
[DefaultExecutionOrder(-50)]
public class QuickBeltAreaVaultFixer : MonoBehaviour
{
	public QuickBeltArea targetArea;

	private FieldInfo _dictField;

	private IDictionary _subQBSlotsDict;

	public bool snapObjectsOnLoad = true;

	public bool debug;

	private void Awake()
	{
		// Strips the "(Clone)" suffix that Instantiate adds. The same step is repeated in Start.
		if (((Object)((Component)this).gameObject).name.Contains("(Clone)"))
		{
			((Object)((Component)this).gameObject).name = ((Object)((Component)this).gameObject).name.Replace("(Clone)", "");
			if (debug)
			{
				Debug.Log((object)("QuickBeltAreaVaultFixer: Sanitized GameObject name to '" + ((Object)((Component)this).gameObject).name + "'."));
			}
		}
		if ((Object)(object)targetArea == (Object)null)
		{
			targetArea = ((Component)this).GetComponent<QuickBeltArea>();
		}
		// Reads a private field by reflection. If it is not found, LateUpdate does nothing.
		_dictField = typeof(QuickBeltArea).GetField("_subQBSlotsDictionary", BindingFlags.Instance | BindingFlags.NonPublic);
	}

	private void Start()
	{
		if (((Object)((Component)this).gameObject).name.Contains("(Clone)"))
		{
			((Object)((Component)this).gameObject).name = ((Object)((Component)this).gameObject).name.Replace("(Clone)", "");
		}
	}

	private void LateUpdate()
	{
		if ((Object)(object)targetArea == (Object)null || _dictField == null)
		{
			return;
		}
		if (_subQBSlotsDict == null)
		{
			// The dictionary is read once and reused on later frames.
			_subQBSlotsDict = _dictField.GetValue(targetArea) as IDictionary;
			if (_subQBSlotsDict == null)
			{
				return;
			}
		}
		// Slots are collected first and written after, because changing a dictionary during
		// enumeration invalidates the enumerator.
		List<FVRQuickBeltSlot> list = null;
		IEnumerator enumerator = _subQBSlotsDict.GetEnumerator();
		try
		{
			while (enumerator.MoveNext())
			{
				DictionaryEntry dictionaryEntry = (DictionaryEntry)enumerator.Current;
				FVRQuickBeltSlot slot = dictionaryEntry.Key as FVRQuickBeltSlot;
				FVRPhysicalObject storedObj = dictionaryEntry.Value as FVRPhysicalObject;
				// Matches a slot that holds an object while its dictionary entry is null.
				if ((Object)(object)slot != (Object)null && (Object)(object)slot.CurObject != (Object)null && (Object)(object)storedObj == (Object)null)
				{
					if (list == null)
					{
						list = new List<FVRQuickBeltSlot>();
					}
					list.Add(slot);
				}
			}
		}
		finally
		{
			if (enumerator is System.IDisposable disposable)
			{
				disposable.Dispose();
			}
		}
		if (list == null)
		{
			return;
		}
		for (int i = 0; i < list.Count; i++)
		{
			FVRQuickBeltSlot slot = list[i];
			FVRPhysicalObject curObject = slot.CurObject;
			_subQBSlotsDict[(object)slot] = curObject;
			// Snaps the object onto the slot and clears its velocity so it does not drift off.
			if (snapObjectsOnLoad && (Object)(object)curObject != (Object)null)
			{
				((Component)curObject).transform.position = ((Component)slot).transform.position;
				((Component)curObject).transform.rotation = ((Component)slot).transform.rotation;
				if ((Object)(object)curObject.RootRigidbody != (Object)null)
				{
					curObject.RootRigidbody.velocity = Vector3.zero;
					curObject.RootRigidbody.angularVelocity = Vector3.zero;
				}
			}
			if (debug)
			{
				Debug.Log((object)("QuickBeltAreaVaultFixer: Successfully synced and snapped unvaulted object '" + ((Object)curObject).name + "' into slot '" + ((Object)slot).name + "'."));
			}
		}
	}
}
