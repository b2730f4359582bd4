/*
 * A hidden, persistent Unity component drives the library from the main loop. EnsureInstance
 * creates it at most once as a static singleton. Awake keeps it across scene loads and keeps the
 * game running in the background. LateUpdate polls the client for callbacks and pumps server
 * messages every frame. On quit, it clears the singleton, tells the node this instance is
 * stopping, and disconnects the client.
 */
using UnityEngine;

namespace uZone
{
    public class InternalHelper : MonoBehaviour
    {
        private static InternalHelper instance = null;

        internal static InternalHelper GetInstance()
        {
            return InternalHelper.instance;
        }

        protected void Awake()
        {
			GameObject.DontDestroyOnLoad(this);
            Application.runInBackground = true;
        }

        protected void LateUpdate()
        {
            if (InstanceManager.Client != null)
            {
                InstanceManager.Client.LookForCallback();
            }

            // Runs every frame whether or not a server connection exists; PumpMessages does
            // nothing while connection is null.
            InstanceManager.Server.PumpMessages();
        }

        protected void OnApplicationQuit()
        {
            ClearInstance();
            InstanceManager.Server.SendStopping();
            InstanceManager.Disconnect();
        } // OnApplicationQuit()

        internal static void EnsureInstance()
        {
            if (InternalHelper.instance != null) {
                return;
            }

            /// Create a game object
            GameObject helperObject = new GameObject("uZoneInternalHelper");

            /// Add internal helper component to game object
            InternalHelper.instance = helperObject.AddComponent<InternalHelper>();

            /// uZoneInternalHelper is not displayed in the hierarchy
            helperObject.hideFlags = HideFlags.HideInHierarchy | HideFlags.HideInInspector | HideFlags.NotEditable;
        } // EnsureInstance()

        internal static void ClearInstance()
        {
            InternalHelper.instance = null;
        } // ClearInstance()
    }
}
