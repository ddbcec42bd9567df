/*
 * Declares an internal component whose Awake is empty, so it holds no state.
 */
using ShivMod.Survivors.Shiv;
using UnityEngine;
using UnityEngine.Networking;
using EntityStates;

namespace ShivMod.Survivors.Shiv.Components
{
    internal class ShivWeaponComponent : MonoBehaviour
    {
        private void Awake()
        {
        }
    }


}
