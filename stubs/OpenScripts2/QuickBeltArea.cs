// Stand-in for the other mod's library (OpenScripts2): a quick-belt area that keeps, for each of
// its sub-slots, the object stored there. Written from the calls of this mod; not the library.
using System.Collections.Generic;
using FistVR;
using UnityEngine;

namespace OpenScripts2
{
    public class QuickBeltArea : MonoBehaviour
    {
        private readonly Dictionary<FVRQuickBeltSlot, FVRPhysicalObject> _subQBSlotsDictionary = new Dictionary<FVRQuickBeltSlot, FVRPhysicalObject>();

        /// <summary>Takes the sub-slots below the area with what each holds now.</summary>
        private void Awake()
        {
            foreach (FVRQuickBeltSlot slot in GetComponentsInChildren<FVRQuickBeltSlot>(true)) _subQBSlotsDictionary[slot] = slot.CurObject;
        }
    }
}
