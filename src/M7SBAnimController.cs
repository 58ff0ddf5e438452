/*
 * Every frame, sets Proxy's local x to 1 with no magazine, 2 with an empty magazine and empty
 * chamber, and 0 otherwise.
 */
using FistVR;
using UnityEngine;

namespace Dravirix
{
    public class M7SBAnimController : MonoBehaviour
    {
        // Single references
        public ClosedBoltWeapon Weapon;
        public Transform Proxy;
        
        public void Update()
        {
            // A loaded chamber with an empty magazine falls through to 0.
            if (Weapon.Magazine == null)
                Proxy.localPosition = new Vector3(1f, 0f, 0f);
            else if (Weapon.Magazine != null && Weapon.Magazine.HasARound() == false && Weapon.Chamber.IsFull == false)
                Proxy.localPosition = new Vector3(2f, 0f, 0f);
            else
                Proxy.localPosition = new Vector3(0f, 0f, 0f);
        }
    }
}
