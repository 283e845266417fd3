// A plain stand-in for the two types of BONELAB's own assembly (Il2CppSLZ.Marrow), part of the
// game's host, that GEARVISION uses. The host puts what a hand holds into it.
using UnityEngine;

namespace Il2CppSLZ.Marrow
{
    public class Hand : Component
    {
        public GameObject heldObject;
    }

    public class Gun : Component
    {
    }
}
