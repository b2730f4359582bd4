using UnityEngine;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Sockets;
using System.Timers;

namespace uZone
{
    /// <summary>
    /// Static class to manage uZone instances and communication with
    /// manager node.
    /// </summary>
    /// <description>
    /// <c>InstanceManager</c> class provide interface to uZone
    /// client-side methods. All interactions with manager node should
    /// happen exclusively throughout this class. This class provides an
    /// ability to request server list, instance list, start and stop
    /// game instances and so forth.
    /// </description>
    public static partial class InstanceManager
    {
        /// <summary>
        /// Null until Initialise runs, and every wrapper below dereferences it without a check, so
        /// Initialise must come first.
        /// </summary>
        internal static InstanceClient Client = null;

        /// <summary>
        /// Class for internal usage for debugging purposes.
        /// </summary>
        public static class Debug
        {
            /// <summary>
            /// Throws if Client is null, so this is only usable after Initialise; the new client
            /// has no callbacks or listeners from the old one.
            /// </summary>
            public static void ResetGlobalState() {
                InstanceManager.Client.Disconnect();
                InstanceManager.Client = new InstanceClient();
            }
        } // Debug

        /// <summary>
        /// Throws when Initialise has not created the client yet.
        /// </summary>
        public static bool isConnected
        {
            get { return Client.IsConnected(); }
        }

        public static bool isListening
        {
            get { return Client.IsListening(); }
        }

        /// <summary>
        /// Safe to call more than once: an existing client is kept, and the helper object is
        /// created only once.
        /// </summary>
        public static void Initialise()
        {
            if (InstanceManager.Client == null)
            {
                InstanceManager.Client = new InstanceClient();
            } // if

            // Without the helper nothing calls LookForCallback, so queued events would never reach
            // callbacks or listeners.
            InternalHelper.EnsureInstance();
        } // Initialise()

        /// <summary>
        /// Connect to uZone manager node using IP address specified in
        /// the arguments.
        /// </summary>
        /// <param name="host">
        /// Host name of manager node to connect.
        /// </param>
        /// <param name="port">
        /// Port of manager node to connect.
        /// </param>
        public static void Connect(string host, int port)
        {
            /// Throw an exception if invalid argument was used
            if (host == null) {
                // The message argument here becomes the parameter name, not the exception text.
                throw new ArgumentNullException("host");
            }

            if (port < 0) {
                throw new ArgumentOutOfRangeException("negative port");
            }

            /// Reference the static connection object within the singleton,
            /// calling the Connect method
            InstanceManager.Client.Connect(host, port, null);
        } // Connect(string host, int port)

        /// <summary>
        /// Same as Connect(host, port), but also requires the lobby ID to pass the same format
        /// check used for node IDs.
        /// </summary>
        public static void Connect(string host, int port, string lobbyId)
        {
            if (host == null) {
                throw new ArgumentNullException("host");
            }

            if (port < 0) {
                throw new ArgumentOutOfRangeException("negative port");
            }

            // A null lobby ID is rejected here; use the two-argument Connect to connect without
            // one.
            if (lobbyId == null) {
                throw new ArgumentNullException("lobbyId");
            }
            else if (!MessageHelper.IsNodeIdCorrect(lobbyId)) {
                throw new ArgumentException("wrong ID format: lobbyId");
            }

            InstanceManager.Client.Connect(host, port, lobbyId);
        } // Connect(string host, int port, string lobbyId)

        /// <summary>
        /// Disconnect from manager node.
        /// </summary>
        public static void Disconnect()
        {
            /// Check connection is not null and is connected
            if (InstanceManager.Client != null && InstanceManager.Client.IsConnected())
            {
                // Does nothing before Initialise or when already disconnected, so it can be called
                // during shutdown without a check.
                InstanceManager.Client.Disconnect();
            } // if
        } // Disconnect()

        /// <summary>
        /// List all known nodes associated with the instance on which the
        /// game types are available.
        /// </summary>
        /// <param name="gameTypeName">
        /// Only list nodes that provide game type specified in gameTypeName.
        /// </param>
        public static void ListAvailableNodes(string gameTypeName)
        {
            if (gameTypeName == null) {
                throw new ArgumentNullException("gameTypeName");
            }

            // Results arrive later as an event, not as a return value.
            InstanceManager.Client.ListAvailableNodes(gameTypeName);
        } // ListAvailableNodes(string gameTypeName)

        /// <summary>
        /// List all known nodes associated with the instance on which the
        /// game types are available.
        /// </summary>
        public static void ListAvailableNodes()
        {
            /// No description/restriction was used, pass null
            InstanceManager.Client.ListAvailableNodes(null);
        }

        /// <summary>
        /// A null node and null type mean no filter on either.
        /// </summary>
        public static void ListAllInstances()
        {
            /// Both params set to null
            InstanceManager.Client.ListInstances(null, null);
        }

        /// <summary>
        /// List all game instances, filtered by game type.
        /// </summary>
        /// <param name="gameTypeName">
        /// Only list instances of game of given type.
        /// </param>
        public static void ListInstances(string gameTypeName)
        {
            if (gameTypeName == null) {
                throw new ArgumentNullException("gameTypeName");
            }

            // Null node ID means instances on every node are listed.
            InstanceManager.Client.ListInstances(null, gameTypeName);
        } // ListInstances(string gameTypeName)

        /// <summary>
        /// Lists all game instances on particular node, filtered by
        /// the instance type.
        /// </summary>
        /// <param name="nodeId">
        /// ID of node in which we want to list instances.
        /// </param>
        /// <param name="gameTypeName">
        /// Game type name to filter instances by.
        /// </param>
        public static void ListNodeInstances(string nodeId, 
            string gameTypeName
        )
        {
            /// Check that arguments are not null in correct format
            if (gameTypeName == null) {
                throw new ArgumentNullException("gameTypeName");
            }

            if (nodeId == null) {
                throw new ArgumentNullException("nodeId");
            }
            else if (!MessageHelper.IsNodeIdCorrect(nodeId)) {
                throw new ArgumentException("wrong ID format: nodeId");
            }
            
            InstanceManager.Client.ListInstances(nodeId, gameTypeName);
        } // ListNodeInstances(string nodeId, string gameTypeName)

        /// <summary>
        /// Lists all game instances on particular node, filtered by
        /// the instance type.
        /// </summary>
        /// <param name="nodeId">
        /// ID of node in which we want to list instances.
        /// </param>
        public static void ListNodeInstances(string nodeId)
        {
            if (nodeId == null) {
                throw new ArgumentNullException("nodeId");
            }
            else if (!MessageHelper.IsNodeIdCorrect(nodeId)) {
                throw new ArgumentException("wrong ID format: nodeId");
            }

            // Null type means every instance on the node is listed.
            InstanceManager.Client.ListInstances(nodeId, null);
        }

        public static void ListInstanceTypes()
        {
            InstanceManager.Client.ListInstanceTypes();
        }

        /// <summary>
        /// Returns whatever the client returns; the instance itself is reported later through an
        /// event.
        /// </summary>
        public static int StartGameInstance(string gameTypeName, string nodeId)
        {
            if (gameTypeName == null) {
                throw new ArgumentNullException("gameTypeName");
            }
            if (nodeId == null) {
                throw new ArgumentNullException("nodeId");
            }
            else if (!MessageHelper.IsNodeIdCorrect(nodeId)) {
                throw new ArgumentException("wrong ID format: nodeId");
            }

            return InstanceManager.Client.StartGameInstance(gameTypeName, nodeId, null);
        } // StartGameInstance(string gameTypeName, string nodeId)

        public static int StartGameInstance(string gameTypeName, 
            string nodeId,
            List<string> args
        )
        {
            if (gameTypeName == null) {
                throw new ArgumentNullException("gameTypeName");
            }
            if (nodeId == null) {
                throw new ArgumentNullException("nodeId");
            }
            // args is checked before the node ID format, so a null list hides a bad node ID.
            if (args == null) {
                throw new ArgumentNullException("args");
            }
            else if (!MessageHelper.IsNodeIdCorrect(nodeId)) {
                throw new ArgumentException("wrong ID format: nodeId");
            }

            return InstanceManager.Client.StartGameInstance(gameTypeName, nodeId, args);
        } // StartGameInstance(string gameTypeName, string nodeId, List<string> args)

        public static int StartGameInstance(string gameTypeName)
        {
            if (gameTypeName == null) {
                throw new ArgumentNullException("gameTypeName");
            }

            // Null node leaves the choice of node to the client call.
            return InstanceManager.Client.StartGameInstance(gameTypeName, null, null);
        } // StartGameInstance(string gameTypeName)

        public static int StartGameInstance(string gameTypeName,
            List<string> args
        )
        {
            if (gameTypeName == null) {
                throw new ArgumentNullException("gameTypeName");
            }
            if (args == null) {
                throw new ArgumentNullException("args");
            }

            // Empty lists pass; only null is rejected.
            return InstanceManager.Client.StartGameInstance(gameTypeName, null, args);
        } // StartGameInstance(string gameTypeName, List<string> args)

        public static void StopGameTypeInstances(string gameTypeName, 
            string nodeId
        )
        {
            if (gameTypeName == null) {
                throw new ArgumentNullException("gameTypeName");
            }
            if (nodeId == null) {
                throw new ArgumentNullException("nodeId");
            }
            else if (!MessageHelper.IsNodeIdCorrect(nodeId)) {
                throw new ArgumentException("wrong ID format: nodeId");
            }

            // Stops only instances of this type on the given node.
            InstanceManager.Client.StopInstance(gameTypeName, nodeId);
        } // StopGameTypeInstances(string gameTypeName, string nodeId)

        public static void StopGameTypeInstances(string gameTypeName)
        {
            if (gameTypeName == null) {
                throw new ArgumentNullException("gameTypeName");
            }

            // Null node ID widens the stop to this game type on every node.
            InstanceManager.Client.StopInstance(gameTypeName, null);
        } // StopGameTypeInstances(string gameTypeName)

        public static void StopNodeInstances(string nodeId)
        {
            if (nodeId == null) {
                throw new ArgumentNullException("nodeId");
            }
            else if (!MessageHelper.IsNodeIdCorrect(nodeId)) {
                throw new ArgumentException("wrong ID format: nodeId");
            }

            // Null type stops every instance on the node.
            InstanceManager.Client.StopInstance(null, nodeId);
        } // StopNodeInstances(string nodeId)

        public static void StopAllInstances()
        {
            // Both filters null: stops every instance the manager knows of.
            InstanceManager.Client.StopInstance(null, null);
        } // StopAllInstances()

        public static void StopInstance(string instanceId)
        {
            if (instanceId == null) {
                throw new ArgumentNullException("instanceId");
            }
            else if (!MessageHelper.IsInstanceIdCorrect(instanceId)) {
                throw new ArgumentException("wrong ID format: instanceId");
            }

            // This one-argument overload stops a single instance by its ID, unlike the filtered
            // two-argument form.
            InstanceManager.Client.StopInstance(instanceId);
        } // StopInstance(string instanceId)

        /// <summary>
        /// Set callback for given event code. This callback will be
        /// called when the event is occured.
        /// </summary>
        /// <param name="eventCode">
        /// Code of event callback.
        /// </param>
        /// <param name="callback">
        /// Callback delegate which will be called when event.
        /// </param>
        public static void SetCallback(EventCode eventCode, EventCallback callback)
        {
            // Setting a callback for a code that already has one is passed on to the client
            // unchanged.
            if (callback == null) {
                throw new ArgumentNullException("callback");
            }

            InstanceManager.Client.SetCallback(eventCode, callback);
        } // SetCallback(EventCode eventCode, EventCallback callback)

        /// <summary>
        /// Remove previously set callback for given event code.
        /// This function has no effect on that class, if
        /// there is not callback for the given event code.
        /// </summary>
        public static void DeleteCallback(EventCode eventCode)
        {
            InstanceManager.Client.DeleteCallback(eventCode);
        } // DeleteCallback(EventCode eventCode)

        /// <summary>
        /// Remove all callbacks that was previously set by SetCallback
        /// functions.
        /// </summary>
        public static void ResetCallbacks()
        {
            InstanceManager.Client.ResetCallbacks();
        } // ResetCallbacks()

        /// <summary>
        /// The same object can be added more than once; there is no check for duplicates here.
        /// </summary>
        public static void AddListener(GameObject gameObject)
        {
            if (gameObject == null) {
                throw new ArgumentNullException("gameObject");
            }

            InstanceManager.Client.AddListener(gameObject);
        } // AddListener(GameObject gameObject)

        /// <summary>
        /// Remove callback object from the callback objects list.
        /// Those objects will be notified (using SendMessage method)
        /// for all events caught by InstanceManager except for those that
        /// can be handled with callbacks.
        /// </summary>
        /// <remarks>
        /// <c>gameObject</c> will not be notified for those events that are
        /// bound to callbacks.
        /// </remarks>
        /// <returns>
        /// true if given gameObject was a callback object, false otherwise.
        /// Please note that if false is returned, this function does not
        /// report any errors.
        /// </returns>
        public static bool RemoveListener(GameObject gameObject)
        {
            if (gameObject == null) {
                throw new ArgumentNullException("gameObject");
            }

            return InstanceManager.Client.RemoveListener(gameObject);
        } // RemoveListener(GameObject gameObject)

        /// <summary>
        /// Remove all callback objects from the callbacks object list.
        /// </summary>
        public static void ClearListeners()
        {
            InstanceManager.Client.ClearListeners();
        } // ClearListeners()
    }
}
