/*
 * Stand-in for Unity's netcode (Unity.Netcode): the network manager's role and this client's id.
 */
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager? Singleton { get; private set; }
        /// <summary>True on the host.</summary>
        public bool IsServer { get; set; }
        public ulong LocalClientId { get; set; }

        void Awake() => Singleton = this;
    }
}
