/*
 * Stand-in for Mirror's NetworkBehaviour: only isServer, which the host sets to say whether this
 * machine runs the match. No networking takes place.
 */
using UnityEngine;

namespace Mirror
{
    public class NetworkBehaviour : MonoBehaviour
    {
        public bool isServer { get; set; }
    }
}
