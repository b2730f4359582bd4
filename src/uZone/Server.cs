using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Sockets;
using System.Timers;
using UnityEngine;

namespace uZone
{
	public static partial class InstanceManager
	{
		/// <summary>
		/// Game-server side: the process registers with its local node over a connection to
		/// localhost.
		/// </summary>
		public static class Server
		{
			/// <summary>
			/// Stays 0 if stdin gives no startup line, and the connection is then made to port 0.
			/// </summary>
			private static int nodePort = 0;
			private static int requestId = 0;
			private static ServerConnection connection = null;

			private static int gameServerPort_ = 0;
			private static void SetGameServerPort(int gameServerPort_arg) { gameServerPort_ = gameServerPort_arg; }
			public static int gameServerPort { get { return gameServerPort_; } }

			private static string instanceId_;
			private static void SetInstanceId(string instanceId_arg) { instanceId_ = instanceId_arg; }
			public static string instanceId {
				get {
					return instanceId_;
				}
			}

			private static string[] cmdArgs_;
			private static void SetCmdArgs(string[] cmdArgs_arg) { cmdArgs_ = cmdArgs_arg; }
			public static string[] cmdArgs { get { return cmdArgs_; } }

			/// <summary>
			/// Throws if Initialise has not created the connection.
			/// </summary>
			public static bool isConnected {
				get {
					return connection.IsSocketConnected();
				}
			}

			/// <summary>
			/// Reads one line from standard input, so this blocks until the node writes the startup
			/// data or closes stdin.
			/// </summary>
			public static void Initialise()
			{
				string message = System.Console.ReadLine();

				/// Parse string to divide into manager node port,
				/// id of that instance, request id, and port of game that
				/// should be tunneled. 
				if (message != null)
				{
					StartupArgs connInfo = MessageHelper.ParseStartInfo(message);
					SetInstanceId(connInfo.Id);
					requestId = connInfo.ReqId;
					nodePort = connInfo.NodePort;
					SetGameServerPort(connInfo.ExternalPort);
				} // if

				/// Retrieve command line arguments
				SetCmdArgs(Environment.GetCommandLineArgs());

				// Connect
				connection = new ServerConnection("localhost", nodePort,
					OnConnect, OnMessage);

				// The register message is sent from OnConnect once this connection is up, not
				// here.
				connection.Connect();

				InternalHelper.EnsureInstance();
			} // Initialise()

			/// <summary>
			/// Does nothing before Initialise.
			/// </summary>
			public static void Reconnect() {
				if (connection != null && !InstanceManager.Server.isConnected)
				{
					connection.Connect();
				}
			}

			internal static void SendStopping()
			{
				if (connection != null && connection.IsSocketConnected())
				{
					// Carries the instance and request IDs the node supplied at startup so it can
					// match this stop to its launch.
					connection.Send("<message><type>stopping</type><id>" + instanceId + "</id>"
						+ "<reqid>" + requestId + "</reqid></message>");
				}
			}

			internal static void PumpMessages()
			{
				if (connection != null)
				{
					connection.DispatchMessages();
				}
			}
				
			public static class Debug {
				public static void Disconnect() {
					InstanceManager.Server.connection.Disconnect();
				}
			} // Debug
			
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
			public static void SetCallback(EventCode eventCode, EventCallback callback) {
				// Replaces any callback already set for this code; a null callback is stored as
				// given.
				callbacks[eventCode] = callback;
			} // SetCallback(EventCode eventCode, EventCallback callback)

            /// <summary>
            /// Remove previously set callback for given event code.
            /// This function has no effect on that class, if
            /// there is not callback for the given event code.
            /// </summary>
			public static void DeleteCallback(EventCode eventCode) {
				if (callbacks.ContainsKey(eventCode))
				{
					callbacks.Remove(eventCode);
				} // if
			} // DeleteCallback(EventCode eventCode)

            /// <summary>
            /// Remove all callbacks that was previously set by SetCallback
            /// functions.
            /// </summary>
			public static void ResetCallbacks() {
				callbacks.Clear();
			} // ResetCallbacks()

			public static void AddListener(GameObject gameObject) {
				if (gameObject == null) {
					throw new ArgumentNullException("gameObject");
				}

				gameObjectListeners_.Add(gameObject);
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
			public static bool RemoveListener(GameObject gameObject) {
				if (gameObject == null) {
					throw new ArgumentNullException("gameObject");
				}

				return gameObjectListeners_.Remove(gameObject);
			} // RemoveListener(GameObject gameObject)

            /// <summary>
            /// Remove all callback objects from the callbacks object list.
            /// </summary>
			public static void ClearListeners() {
				gameObjectListeners_.Clear();
			} // ClearListeners()
			

			/// <summary>
			/// Not thread-safe; both collections are only touched from the main-thread pump and the
			/// public setters.
			/// </summary>
			private static Dictionary<EventCode, EventCallback> callbacks = new Dictionary<EventCode, EventCallback>();
			private static List<GameObject> gameObjectListeners_ = new List<GameObject>();

			/// <summary>
			/// Runs on each successful connect, including Reconnect, so the instance registers
			/// again each time.
			/// </summary>
			private static void OnConnect() {
				string body = "<type>register</type><id>" + instanceId + "</id>";
				string message = "<message>" + body + "<reqid>" + requestId + "</reqid></message>";
				connection.Send(message);
			}

			private static void OnMessage(ServerEvent eventArgs)
			{
				EventCallback callback;
				// The callback runs first, so any code it handles still reaches listeners
				// afterwards.
				if (callbacks.TryGetValue(eventArgs.Event,
					out callback))
				{
					/// Delegate exists
					callback(eventArgs.Data);
				}

				string message = "";
				switch (eventArgs.Event)
				{
					case EventCode.UzoneConnected: {
						message = "uZone_OnConnected";
						break;
					} // case EventCode.UzoneConnected

					case EventCode.UzoneDisconnected: {
						message = "uZone_OnDisconnected";
						break;
					} // case EventCode.UzoneDisconnected

					case EventCode.UzoneTerminate: {
						message = "uZone_OnTerminate";
						break;
					} // case EventCode.UzoneTerminate

					// Only the connected, disconnected and terminate events reach GameObject
					// listeners; every other code ends here.
					default: {
						return;
					}
				}

				foreach (GameObject item in gameObjectListeners_.ToArray())
				{
					// Listeners without a matching method are skipped instead of raising an error.
					item.SendMessage(message, eventArgs.Data,
						SendMessageOptions.DontRequireReceiver);
				} // foreach

				if (eventArgs.Event == EventCode.UzoneTerminate) {
					// Listeners get uZone_OnTerminate before the quit request, giving them a
					// chance to clean up first.
					Application.Quit();
				}
			}
		}
	} // public static class InstanceManager
}
