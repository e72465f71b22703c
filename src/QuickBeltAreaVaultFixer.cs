/*
 * Each LateUpdate, reads a QuickBeltArea's private slot-to-object dictionary by reflection and
 * repairs entries where a slot holds an object but the dictionary value is null. It writes the
 * slot's current object into the entry and can also snap the object to the slot and zero its
 * velocity. Offending slots are gathered first and written afterwards, because changing the
 * dictionary during the foreach would invalidate its enumerator. The dictionary reference is
 * cached once a non-null value is read.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using FistVR;
using OpenScripts2;
using UnityEngine;

/// <summary>
/// Negative order runs this component's Awake and other callbacks before default-order scripts.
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
		// Strips the instantiation suffix from the name in both Awake and Start.
		if (gameObject.name.Contains("(Clone)"))
		{
			gameObject.name = gameObject.name.Replace("(Clone)", "");
			if (debug)
			{
				Debug.Log("QuickBeltAreaVaultFixer: Sanitized GameObject name to '" + gameObject.name + "'.");
			}
		}
		if (targetArea == null)
		{
			targetArea = GetComponent<QuickBeltArea>();
		}
		_dictField = typeof(QuickBeltArea).GetField("_subQBSlotsDictionary", BindingFlags.Instance | BindingFlags.NonPublic);
	}

	private void Start()
	{
		if (gameObject.name.Contains("(Clone)"))
		{
			gameObject.name = gameObject.name.Replace("(Clone)", "");
		}
	}

	private void LateUpdate()
	{
		if (targetArea == null || _dictField == null)
		{
			return;
		}
		// Retried every frame until the area has created its dictionary.
		if (_subQBSlotsDict == null)
		{
			_subQBSlotsDict = _dictField.GetValue(targetArea) as IDictionary;
			if (_subQBSlotsDict == null)
			{
				return;
			}
		}
		List<FVRQuickBeltSlot> list = null;
		foreach (DictionaryEntry dictionaryEntry in _subQBSlotsDict)
		{
			FVRQuickBeltSlot slot = dictionaryEntry.Key as FVRQuickBeltSlot;
			FVRPhysicalObject storedObj = dictionaryEntry.Value as FVRPhysicalObject;
			if (slot != null && slot.CurObject != null && storedObj == null)
			{
				if (list == null)
				{
					list = new List<FVRQuickBeltSlot>();
				}
				list.Add(slot);
			}
		}
		// No list means nothing needed repair this frame, so no allocation happens in the common
		// case.
		if (list == null)
		{
			return;
		}
		for (int i = 0; i < list.Count; i++)
		{
			FVRQuickBeltSlot slot = list[i];
			FVRPhysicalObject curObject = slot.CurObject;
			_subQBSlotsDict[slot] = curObject;
			if (snapObjectsOnLoad && curObject != null)
			{
				curObject.transform.position = slot.transform.position;
				curObject.transform.rotation = slot.transform.rotation;
				if (curObject.RootRigidbody != null)
				{
					curObject.RootRigidbody.velocity = Vector3.zero;
					curObject.RootRigidbody.angularVelocity = Vector3.zero;
				}
			}
			if (debug)
			{
				Debug.Log("QuickBeltAreaVaultFixer: Successfully synced and snapped unvaulted object '" + curObject.name + "' into slot '" + slot.name + "'.");
			}
		}
	}
}
