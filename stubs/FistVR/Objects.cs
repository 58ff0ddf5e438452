// Stand-in for the game's interactive objects and hands (FVRInteractiveObject, FVRPhysicalObject, FVRObject,
// FVRViveHand and its input): plain state a host sets, as the game would, and the game's simple part.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FistVR
{
    public class FVRObject : ScriptableObject
    {
        public string ItemID;
        public FireArmRoundType RoundType;
        /// <summary>The prefab this item spawns from.</summary>
        public GameObject Prefab;
    }

    public class FVRHapticBuzzProfile : ScriptableObject { }

    public class HapticBuzzer
    {
        public FVRHapticBuzzProfile Buzz_BeginInteraction = new FVRHapticBuzzProfile();
        public FVRHapticBuzzProfile Buzz_GunShot = new FVRHapticBuzzProfile();
    }

    /// <summary>A controller's input for this frame, as a host sets it; its position is the hand's.</summary>
    public class HandInput
    {
        readonly FVRViveHand m_hand;
        public HandInput(FVRViveHand hand) { m_hand = hand; }

        public Vector3 Pos { get { return m_hand.transform.position; } }
        public Vector3 VelLinearWorld;
        public float TriggerFloat;
        public bool TriggerPressed, GripPressed, BYButtonPressed, AXButtonDown, TouchpadEastDown, TouchpadWestDown, IsGrabbing;
    }

    public class FVRViveHand : MonoBehaviour
    {
        public readonly HandInput Input;
        public FVRViveHand OtherHand;
        public FVRInteractiveObject CurrentInteractable;
        public bool IsInStreamlinedMode;
        public readonly HapticBuzzer Buzzer = new HapticBuzzer();
        /// <summary>Each buzz asked of this hand.</summary>
        public readonly List<FVRHapticBuzzProfile> Buzzes = new List<FVRHapticBuzzProfile>();

        public FVRViveHand() { Input = new HandInput(this); }

        public void Buzz(FVRHapticBuzzProfile profile) { Buzzes.Add(profile); }
    }

    public class FVRInteractiveObject : MonoBehaviour
    {
        public FVRViveHand m_hand;

        public bool IsHeld { get { return m_hand != null; } }
        public GameObject GameObject { get { return gameObject; } }

        public virtual void Awake() { }
        public virtual void SimpleInteraction(FVRViveHand hand) { }
    }

    public class FVRPhysicalObject : FVRInteractiveObject
    {
        public FVRObject ObjectWrapper;
        public Rigidbody RootRigidbody;
        public bool IsPivotLocked;
        public Vector3 PivotLockPos;
        public Quaternion PivotLockRot = Quaternion.identity;

        public void SetAllCollidersToLayer(bool triggersToo, string layerName)
        {
            int layer = LayerMask.NameToLayer(layerName);
            foreach (Collider c in GetComponentsInChildren<Collider>(true))
            {
                if (triggersToo || !c.isTrigger) { c.gameObject.layer = layer; }
            }
        }

        /// <summary>Spawns a fresh item from this object's wrapper, where this one stands.</summary>
        public virtual GameObject DuplicateFromSpawnLock(FVRViveHand hand)
        {
            GameObject copy = Instantiate(ObjectWrapper.Prefab, transform.position, transform.rotation);
            copy.SetActive(true);
            return copy;
        }

        public virtual Dictionary<string, string> GetFlagDic() { return new Dictionary<string, string>(); }
        public virtual void ConfigureFromFlagDic(Dictionary<string, string> f) { }
    }
}
