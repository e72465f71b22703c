/*
 * Works as a trigger-volume rack that pins physical objects in place. OnTriggerEnter starts
 * tracking each object that enters and, if it is not held, freezes it. FreezeObject makes it
 * kinematic, records its pose in rack-root space and disables its collisions with the rack and
 * with the other frozen items. FixedUpdate and LateUpdate rewrite each frozen item's world pose
 * from that stored offset, so items ride along as the rack moves. Update watches held-state
 * changes, unfreezing on grab and refreezing on release, and shows hover geometry while a tracked
 * item is held.
 */
using System.Collections.Generic;
using FistVR;
using UnityEngine;

public class ITR2Rack : MonoBehaviour
{
	[Tooltip("Optional placeholder geometry shown while a held item is inside the rack.")]
	public GameObject HoverGeo;

	[Tooltip("Optional audio to play when an item locks onto the rack.")]
	public AudioEvent lockSound;

	[Tooltip("Optional audio to play when an item is pulled off the rack.")]
	public AudioEvent grabSound;

	private FVRPhysicalObject _rackPhysObj;

	private Rigidbody _rackRootRigidbody;

	private Transform _rackRootTransform;

	/// <summary>
	/// Objects that have entered the trigger; frozen objects stay here even after leaving the
	/// volume.
	/// </summary>
	private List<FVRPhysicalObject> _trackedObjects = new List<FVRPhysicalObject>();

	private List<FVRPhysicalObject> _frozenObjects = new List<FVRPhysicalObject>();

	/// <summary>
	/// Held state from the previous Update, used to detect grab and release edges.
	/// </summary>
	private Dictionary<FVRPhysicalObject, bool> _wasHeldState = new Dictionary<FVRPhysicalObject, bool>();

	/// <summary>
	/// Each frozen item's pose relative to the rack root, captured at freeze time.
	/// </summary>
	private Dictionary<FVRPhysicalObject, StoredItemTransform> _storedItemOffsets = new Dictionary<FVRPhysicalObject, StoredItemTransform>();

	private List<Collider> _rackColliders = new List<Collider>();

	[Tooltip("If true, objects already sitting inside the rack when the scene loads will automatically freeze in place.")]
	public bool freezeOnSceneStart = true;

	[Tooltip("If true, the hand carrying an item gets a haptic buzz when the item enters the rack volume.")]
	public bool useHapticBuzzOnApproach = true;

	[Tooltip("Enables verbose logging in the Unity console for debugging rack behavior.")]
	public bool debug;

	private bool _hasHeldItemInside;

	private void Awake()
	{
		// The root falls back from the parent physical object, to the parent rigidbody, to the
		// scene root; offsets and rack colliders are both taken relative to it.
		_rackPhysObj = GetComponentInParent<FVRPhysicalObject>();
		_rackRootRigidbody = GetComponentInParent<Rigidbody>();
		if (_rackPhysObj != null)
		{
			_rackRootTransform = _rackPhysObj.transform;
		}
		else if (_rackRootRigidbody != null)
		{
			_rackRootTransform = _rackRootRigidbody.transform;
		}
		else
		{
			_rackRootTransform = transform.root;
		}
		CacheRackColliders();
	}

	private void Start()
	{
		if (HoverGeo != null)
		{
			HoverGeo.SetActive(false);
		}
	}

	private void CacheRackColliders()
	{
		_rackColliders.Clear();
		// Includes inactive children; trigger colliders are skipped because they never make
		// physical contact with items.
		Collider[] colliders = _rackRootTransform.GetComponentsInChildren<Collider>(true);
		for (int i = 0; i < colliders.Length; i++)
		{
			if (colliders[i] != null && !colliders[i].isTrigger && !_rackColliders.Contains(colliders[i]))
			{
				_rackColliders.Add(colliders[i]);
			}
		}
	}

	private void Update()
	{
		bool anyHeld = false;
		FVRViveHand holdingHand = null;
		// Iterates backward so RemoveAt does not shift entries that are still to be visited.
		for (int i = _trackedObjects.Count - 1; i >= 0; i--)
		{
			FVRPhysicalObject trackedObj = _trackedObjects[i];
			// Destroyed or deactivated objects are dropped from all four collections at once so
			// none keeps a stale key.
			if (trackedObj == null || !trackedObj.gameObject.activeInHierarchy)
			{
				_trackedObjects.RemoveAt(i);
				_frozenObjects.Remove(trackedObj);
				_wasHeldState.Remove(trackedObj);
				_storedItemOffsets.Remove(trackedObj);
				continue;
			}
			bool isHeld = trackedObj.IsHeld;
			bool wasHeld = false;
			_wasHeldState.TryGetValue(trackedObj, out wasHeld);
			// Release inside the rack refreezes at the new pose; a grab unfreezes so the hand can
			// pull the item out.
			if (wasHeld && !isHeld)
			{
				FreezeObject(trackedObj);
				_wasHeldState[trackedObj] = false;
			}
			else if (!wasHeld && isHeld)
			{
				UnfreezeObject(trackedObj);
				_wasHeldState[trackedObj] = true;
			}
			if (isHeld)
			{
				anyHeld = true;
				// Only the first holding hand found is buzzed.
				if (holdingHand == null)
				{
					holdingHand = trackedObj.m_hand;
				}
			}
		}
		// Edge check against the previous frame, so the indicator toggles and the buzz fires once
		// per change, not every frame.
		if (anyHeld && !_hasHeldItemInside)
		{
			if (HoverGeo != null)
			{
				HoverGeo.SetActive(true);
			}
			if (useHapticBuzzOnApproach && holdingHand != null)
			{
				holdingHand.Buzz(holdingHand.Buzzer.Buzz_OnHoverInventorySlot);
			}
			if (debug)
			{
				Debug.Log("ITR2Rack: Held item entered the rack - showing indicator.");
			}
		}
		else if (!anyHeld && _hasHeldItemInside)
		{
			if (HoverGeo != null)
			{
				HoverGeo.SetActive(false);
			}
			if (debug)
			{
				Debug.Log("ITR2Rack: No held item inside - hiding indicator.");
			}
		}
		_hasHeldItemInside = anyHeld;
	}

	/// <summary>
	/// Pinning in both the physics step and after animation keeps the item at the stored offset for
	/// simulation and rendering alike.
	/// </summary>
	private void FixedUpdate()
	{
		UpdateFrozenObjectTransforms();
	}

	private void LateUpdate()
	{
		UpdateFrozenObjectTransforms();
	}

	private void UpdateFrozenObjectTransforms()
	{
		if (_rackRootTransform == null)
		{
			return;
		}
		for (int i = 0; i < _frozenObjects.Count; i++)
		{
			FVRPhysicalObject frozenObj = _frozenObjects[i];
			if (frozenObj == null || frozenObj.IsHeld || !_storedItemOffsets.ContainsKey(frozenObj))
			{
				continue;
			}
			StoredItemTransform storedItemTransform = _storedItemOffsets[frozenObj];
			// Example: an item stored 0.1 m above the root stays 0.1 m above it, along the root's
			// rotated up axis, wherever the rack is moved.
			frozenObj.transform.position = _rackRootTransform.TransformPoint(storedItemTransform.localPosition);
			frozenObj.transform.rotation = _rackRootTransform.rotation * storedItemTransform.localRotation;
		}
	}

	private void OnTriggerEnter(Collider other)
	{
		if (other == null)
		{
			return;
		}
		// Prefers the rigidbody's own component and otherwise searches up from the collider; the
		// rack itself and anything sharing its rigidbody are ignored.
		FVRPhysicalObject physObj = other.attachedRigidbody != null ? other.attachedRigidbody.GetComponent<FVRPhysicalObject>() : other.GetComponentInParent<FVRPhysicalObject>();
		if (physObj == null || physObj == _rackPhysObj)
		{
			return;
		}
		if (physObj.RootRigidbody != null && physObj.RootRigidbody == _rackRootRigidbody)
		{
			return;
		}
		// Items with several colliders fire this once per collider; the duplicate check keeps one
		// entry.
		if (_trackedObjects.Contains(physObj))
		{
			return;
		}
		_trackedObjects.Add(physObj);
		_wasHeldState[physObj] = physObj.IsHeld;
		// This runs on every entry, not only at scene load; a held entrant is recorded as held and
		// gets frozen later on release regardless of this flag.
		if (freezeOnSceneStart && !physObj.IsHeld)
		{
			FreezeObject(physObj);
		}
		if (debug)
		{
			Debug.Log("ITR2Rack: Object '" + physObj.name + "' entered rack volume.");
		}
	}

	private void OnTriggerExit(Collider other)
	{
		if (other == null)
		{
			return;
		}
		FVRPhysicalObject physObj = other.attachedRigidbody != null ? other.attachedRigidbody.GetComponent<FVRPhysicalObject>() : other.GetComponentInParent<FVRPhysicalObject>();
		// Frozen items are kept when they exit, since pinning may hold them partly outside the
		// trigger.
		if (physObj != null && physObj != _rackPhysObj && _trackedObjects.Contains(physObj) && !_frozenObjects.Contains(physObj))
		{
			_trackedObjects.Remove(physObj);
			_wasHeldState.Remove(physObj);
			_storedItemOffsets.Remove(physObj);
			if (debug)
			{
				Debug.Log("ITR2Rack: Object '" + physObj.name + "' exited rack volume.");
			}
		}
	}

	private void FreezeObject(FVRPhysicalObject physObj)
	{
		if (physObj == null || physObj == _rackPhysObj)
		{
			return;
		}
		physObj.SetIsKinematicLocked(true);
		if (physObj.RootRigidbody != null)
		{
			physObj.RootRigidbody.velocity = Vector3.zero;
			physObj.RootRigidbody.angularVelocity = Vector3.zero;
			physObj.RootRigidbody.isKinematic = true;
			// Kinematic bodies still detect collisions, so the item stays grabbable and
			// raycast-visible.
			physObj.RootRigidbody.detectCollisions = true;
		}
		if (physObj.DependantRBs != null)
		{
			for (int i = 0; i < physObj.DependantRBs.Length; i++)
			{
				Rigidbody dependantRb = physObj.DependantRBs[i];
				if (dependantRb != null)
				{
					dependantRb.velocity = Vector3.zero;
					dependantRb.angularVelocity = Vector3.zero;
					dependantRb.isKinematic = true;
				}
			}
		}
		StoredItemTransform storedItemTransform = new StoredItemTransform();
		// Pose is captured after zeroing motion, in rack-root space, so
		// UpdateFrozenObjectTransforms can rebuild it.
		storedItemTransform.localPosition = _rackRootTransform.InverseTransformPoint(physObj.transform.position);
		storedItemTransform.localRotation = Quaternion.Inverse(_rackRootTransform.rotation) * physObj.transform.rotation;
		_storedItemOffsets[physObj] = storedItemTransform;
		// Called before the item is added to _frozenObjects; the ignore loop skips the item itself
		// in any case.
		SetCollisionIgnores(physObj, ignore: true);
		if (!_frozenObjects.Contains(physObj))
		{
			_frozenObjects.Add(physObj);
		}
		if (lockSound != null)
		{
			SM.PlayCoreSound(FVRPooledAudioType.GenericClose, lockSound, physObj.transform.position);
		}
		if (debug)
		{
			Debug.Log("ITR2Rack: Froze '" + physObj.name + "'.");
		}
	}

	private void UnfreezeObject(FVRPhysicalObject physObj)
	{
		if (physObj == null || !_frozenObjects.Contains(physObj))
		{
			return;
		}
		// Collisions are restored first, while the item is still listed, so its pairs with the
		// other frozen items are re-enabled too.
		SetCollisionIgnores(physObj, ignore: false);
		physObj.SetIsKinematicLocked(false);
		if (physObj.RootRigidbody != null)
		{
			physObj.RootRigidbody.isKinematic = false;
		}
		if (physObj.DependantRBs != null)
		{
			for (int i = 0; i < physObj.DependantRBs.Length; i++)
			{
				Rigidbody dependantRb = physObj.DependantRBs[i];
				if (dependantRb != null)
				{
					dependantRb.isKinematic = false;
				}
			}
		}
		_frozenObjects.Remove(physObj);
		_storedItemOffsets.Remove(physObj);
		if (grabSound != null)
		{
			SM.PlayCoreSound(FVRPooledAudioType.GenericClose, grabSound, physObj.transform.position);
		}
		if (debug)
		{
			Debug.Log("ITR2Rack: Unfroze '" + physObj.name + "'.");
		}
	}

	private void SetCollisionIgnores(FVRPhysicalObject physObj, bool ignore)
	{
		if (physObj == null)
		{
			return;
		}
		// Cost grows with rack colliders times item colliders, plus every collider pair with each
		// other frozen item.
		Collider[] itemColliders = physObj.GetComponentsInChildren<Collider>(true);
		for (int i = 0; i < _rackColliders.Count; i++)
		{
			Collider rackCollider = _rackColliders[i];
			if (rackCollider == null)
			{
				continue;
			}
			for (int j = 0; j < itemColliders.Length; j++)
			{
				Collider itemCollider = itemColliders[j];
				if (itemCollider != null && !itemCollider.isTrigger)
				{
					Physics.IgnoreCollision(rackCollider, itemCollider, ignore);
				}
			}
		}
		for (int k = 0; k < _frozenObjects.Count; k++)
		{
			FVRPhysicalObject otherObj = _frozenObjects[k];
			if (otherObj == null || otherObj == physObj)
			{
				continue;
			}
			Collider[] otherColliders = otherObj.GetComponentsInChildren<Collider>(true);
			for (int l = 0; l < itemColliders.Length; l++)
			{
				Collider itemCollider = itemColliders[l];
				if (itemCollider == null || itemCollider.isTrigger)
				{
					continue;
				}
				for (int m = 0; m < otherColliders.Length; m++)
				{
					Collider otherCollider = otherColliders[m];
					if (otherCollider != null && !otherCollider.isTrigger)
					{
						Physics.IgnoreCollision(itemCollider, otherCollider, ignore);
					}
				}
			}
		}
	}

	private void OnDestroy()
	{
		// Backward loop because UnfreezeObject removes each entry from _frozenObjects.
		for (int i = _frozenObjects.Count - 1; i >= 0; i--)
		{
			if (_frozenObjects[i] != null)
			{
				UnfreezeObject(_frozenObjects[i]);
			}
		}
		_trackedObjects.Clear();
		_frozenObjects.Clear();
		_wasHeldState.Clear();
		_storedItemOffsets.Clear();
		_rackColliders.Clear();
		if (HoverGeo != null)
		{
			HoverGeo.SetActive(false);
		}
	}

	private class StoredItemTransform
	{
		public Vector3 localPosition;

		public Quaternion localRotation;
	}
}
