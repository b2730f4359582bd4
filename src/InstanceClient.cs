using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Linq;
using uZone;
using uZone.Exceptions;
using UnityEngine;

// Class to interface with the uZone server.
internal sealed class InstanceClient {
    // The uZone connection object.
    private ServerConnection connection;
    
    // The request ID to return at next request. Automatically incremented by API.
    private int requestId = 1;
    
    // The unique identifier of the client.
    // If we became registered, the registered attribute will contain an ID.
    // This should not be changed; changing this will not change the clients identification
    // 	with the server.
    private string clientId = "";
    
    // Callback dictionary.
    // Associates an event type with a callback method.
    private readonly Dictionary<EventCode, EventCallback> callbacks = new Dictionary<EventCode, EventCallback>();
    
    // Associated game objects.
    // When events are received, all associated objects receive a message with the same type
    //	as the event.
    private readonly List<GameObject> associatedObjects = new List<GameObject>();
    
    
    // Constructors.
    public InstanceClient (string id) {
        clientId = id;
    }
    public InstanceClient() {}

    // Check to see if a connection is established.
    // Returns true if a conenction exists.
    public bool IsConnected() {
        if (connection == null)
            return false;
        return connection.IsSocketConnected();
    }
    
    
    // Check to see if a connection is established and fully available.
    // Returns true if a connection exists and is ready.
    public bool IsListening() {
        if (connection == null)
            return false;
        // IsReceiving becomes true only after ConnectCallback starts receiving, so this can be
        // false while IsConnected is true.
        return connection.IsReceiving() && IsConnected();
    }
    
    // Return the current request ID and increment the value.
    private int getReqId() {
        // IDs start at 1 and increase with each request, so a real request never gets the 0 that
        // parsers assign when a reply lacks a valid reqid.
        return requestId++;
    }
    
    // Connect to a uZone server.
    // Parameters:
    // 	host    - IPv4 address of uZone server.
    //  port    - Port of uZone server.
    //  id      - Unique client ID. Can be null.
    public void Connect(string host, int port, string id) {
        // Runs on the connect callback thread once TCP is up. A null id keeps the previous
        // clientId, so a reconnect re-registers with the ID the server assigned earlier.
        RegisterHandler callback = () => {
            // Use the supplied client ID, if any.
            if (id != null) {
                clientId = id;
            }
            // Construct and send registration message.
            string idTag = !string.IsNullOrEmpty(clientId) ? $"<id>{clientId}</id>" : "";
            string message = $"<register>{idTag}</register>";
            SendRaw(message);
        };
        // Checked before the new ServerConnection replaces the field, so a live connection is not
        // replaced.
        ThrowIfConnected();
        
        // Create a connection.
        connection = new ServerConnection(host, port, callback, InternalStep);
        
        // Connect
        connection.Connect ();
        InternalHelper.EnsureInstance();
    }
    
    // Disconnect from the current uZone server.
    public void Disconnect() {
        if (connection == null) {
            return;
        }
        connection.Disconnect ();
    } 
    
    // Send a non-free-form message to the uZone server.
    public void SendRaw(string message) {
        // Throws ServerException when there is no connected socket.
        ThrowIfNotConnected ();
        connection.Send(message);
    }
    
    // Register a callback method for a given event code.
    public void SetCallback(EventCode eventCode, EventCallback callback) {
        // One callback per event code; setting it again replaces the earlier one.
        callbacks[eventCode] = callback;
    }
    
    // Delete a callback for a given event code.
    public void DeleteCallback(EventCode eventCode) {
        if (callbacks.ContainsKey(eventCode))
            callbacks.Remove(eventCode);
    }
    
    // Remove all callbacks from the callback registry.
    public void ResetCallbacks() {
        callbacks.Clear();
    }

    // Associate a game object with the connection.
    public void AddListener(GameObject gameObject) {
        // Duplicates are allowed, and an object added twice receives each message twice.
        associatedObjects.Add(gameObject);
    }
    
    // Clear all associated objects.
    public void ClearListeners() {
        associatedObjects.Clear();
    }
    
    // Disassociate a single game object from the connection.
    public bool RemoveListener(GameObject gameObject) {
        return associatedObjects.Remove(gameObject);
    }
    
    // Throw an exception if a connection is not available.
    public void ThrowIfNotConnected() {
        if (!IsConnected())
            throw new ServerException("Not connected to the uZone server. Try connecting first");
    }
    
    // Throw an exception if a connection is available.
    public void ThrowIfConnected() {
        if (IsConnected())
            throw new ServerException("Already connected to the uZone server. Try disconnecting first");
    }
    
    // Build a list of unique games from a supplied node list.
    public List<string> GetInstanceTypes(List<Node> nodes) {
        List<String> types = new List<string>();
        List<String> uniqueTypes = new List<string>();
        foreach (Node node in nodes) {
            types.AddRange(node.instanceTypes);
        }
        {   // Intentionally scoped to avoid later overriding.
            // Distinct keeps the order of first appearance. For example, nodes offering [a, b] and
            // [b, c] give [a, b, c].
            IEnumerable<string> distinct = types.Distinct();
            foreach (string type in distinct) {
                uniqueTypes.Add(type);
            }

            return uniqueTypes;
        }
    }
    
    // Query uZone for a list of instances.
    // Parameters:
    // 	node - Node ID. Can be null.
    // 	game - Game offered. Can be null.
    public int ListInstances(string node, string game) {
        ThrowIfNotConnected();
        // The returned ID is sent as <reqid>; compare it with ServerEvent.RequestId to match
        // replies.
        int id = getReqId();
        StringWriter stringWriter = new StringWriter();
        XmlTextWriter xmlTextWriter = new XmlTextWriter(stringWriter);
        xmlTextWriter.WriteStartElement("instance_list");
        // A null filter omits its tag entirely. XmlTextWriter escapes the text, so markup
        // characters in names are sent as text.
        if (node != null) {
            xmlTextWriter.WriteStartElement("node");
            xmlTextWriter.WriteString(node);
            xmlTextWriter.WriteEndElement();
        }

        if (game != null) {
            xmlTextWriter.WriteStartElement("game");
            xmlTextWriter.WriteString(game);
            xmlTextWriter.WriteEndElement();
        }
        xmlTextWriter.WriteStartElement("reqid");
        xmlTextWriter.WriteString(id.ToString());
        xmlTextWriter.WriteEndElement();
        xmlTextWriter.WriteEndElement();
        xmlTextWriter.Close();
        SendRaw(stringWriter.ToString());
        return id;
    }

    // Query uZone for a list of game types.
    public int ListInstanceTypes() {
        ThrowIfNotConnected();
        int id = getReqId();
        StringWriter stringWriter = new StringWriter();
        XmlTextWriter xmlTextWriter = new XmlTextWriter(stringWriter);
        xmlTextWriter.WriteStartElement("type_list");
        xmlTextWriter.WriteStartElement("reqid");
        xmlTextWriter.WriteString(id.ToString());
        xmlTextWriter.WriteEndElement();
        xmlTextWriter.WriteEndElement();
        xmlTextWriter.Close();
        SendRaw(stringWriter.ToString());
        return id;
    }
    
    // Query uZone for a list of nodes.
    // ReSharper disable once UnusedMember.Global
    public int ListAvailableNodes(string game) {
        ThrowIfNotConnected();
        int id = getReqId();
        StringWriter stringWriter = new StringWriter();
        XmlTextWriter xmlTextWriter = new XmlTextWriter(stringWriter);
        xmlTextWriter.WriteStartElement("node_list");
        if (game != null) {
            xmlTextWriter.WriteStartElement("game");
            xmlTextWriter.WriteString(game);
            xmlTextWriter.WriteEndElement();
        }
        xmlTextWriter.WriteStartElement("reqid");
        xmlTextWriter.WriteString(id.ToString());
        xmlTextWriter.WriteEndElement();
        xmlTextWriter.WriteEndElement();
        xmlTextWriter.Close();
        connection.Send(stringWriter.ToString());
        return id;
    }

    // Send data to an instance, encoding in XML
    public int SendData(string instance, object data) {
        ThrowIfNotConnected();
        int id = getReqId();
        // data must not be null. It is serialised with its runtime type inside <data>.
        XmlSerializer serializer = new XmlSerializer(data.GetType());
        StringWriter stringWriter = new StringWriter();
        XmlTextWriter xmlTextWriter = new XmlTextWriter(stringWriter);
        xmlTextWriter.WriteStartElement("send_data");
        xmlTextWriter.WriteStartElement("instance");
        xmlTextWriter.WriteString(instance);
        xmlTextWriter.WriteEndElement();
        xmlTextWriter.WriteStartElement("data");
        serializer.Serialize(xmlTextWriter, data);
        xmlTextWriter.WriteEndElement();
        xmlTextWriter.WriteStartElement("reqid");
        xmlTextWriter.WriteString(id.ToString());
        xmlTextWriter.WriteEndElement();
        xmlTextWriter.WriteEndElement();
        xmlTextWriter.Close();
        SendRaw(stringWriter.ToString());
        return id;
    }
    
    // Start a game instance on the uZone server.
    public int StartGameInstance(String type, String node, List<string> args) {
        ThrowIfNotConnected();
            
        int id = getReqId();
        StringWriter stringWriter = new StringWriter();
        XmlTextWriter xmlTextWriter = new XmlTextWriter(stringWriter);
        // A target node switches the root to start_game_specific, and the <node> tag follows
        // <args>.
        if (node != null) {
            xmlTextWriter.WriteStartElement("start_game_specific");
        } else {
            xmlTextWriter.WriteStartElement("start_game");
        }
            
        xmlTextWriter.WriteStartElement("game");
        xmlTextWriter.WriteString(type);
        xmlTextWriter.WriteEndElement();
        xmlTextWriter.WriteStartElement("args");
        if (args != null) {
            foreach (string arg in args) {
                // Arguments are joined as bracketed text, for example ["-a", "1"] becomes
                // "[-a][1]". A null list sends an empty <args>.
                xmlTextWriter.WriteString($"[{arg}]");
            }
        }
        xmlTextWriter.WriteEndElement();
        if (node != null) {
            xmlTextWriter.WriteStartElement("node");
            xmlTextWriter.WriteString(node);
            xmlTextWriter.WriteEndElement();
        }
        xmlTextWriter.WriteStartElement("reqid");
        xmlTextWriter.WriteString(id.ToString());
        xmlTextWriter.WriteEndElement();
        xmlTextWriter.WriteEndElement();
        xmlTextWriter.Close();
        SendRaw(stringWriter.ToString());
        return id;
    }

    // Stop an existing game instance.
    public int StopInstance(string game, string node) {
        ThrowIfNotConnected();
        int requestId = getReqId();
        StringWriter stringWriter = new StringWriter();
        XmlTextWriter xmlTextWriter = new XmlTextWriter(stringWriter);
        xmlTextWriter.WriteStartElement("stop_game");
        // Either filter may be null and is then omitted. StopInstance stops by instance ID
        // instead.
        if (game != null) {
            xmlTextWriter.WriteStartElement("game");
            xmlTextWriter.WriteString(game);
            xmlTextWriter.WriteEndElement();
        }
        if (node != null) {
            xmlTextWriter.WriteStartElement("node");
            xmlTextWriter.WriteString(node);
            xmlTextWriter.WriteEndElement();
        }
        xmlTextWriter.WriteStartElement("reqid");
        xmlTextWriter.WriteString(requestId.ToString());
        xmlTextWriter.WriteEndElement();
        xmlTextWriter.WriteEndElement();
        xmlTextWriter.Close();
        SendRaw(stringWriter.ToString());
        return requestId;
    }

    // Stop an instance
    public int StopInstance(string instanceId) {
        ThrowIfNotConnected();
        int requestId = getReqId();
        StringWriter stringWriter = new StringWriter();
        XmlTextWriter xmlTextWriter = new XmlTextWriter(stringWriter);
        xmlTextWriter.WriteStartElement("stop_game");
        xmlTextWriter.WriteStartElement("instance");
        xmlTextWriter.WriteString(instanceId);
        xmlTextWriter.WriteEndElement();
        xmlTextWriter.WriteStartElement("reqid");
        xmlTextWriter.WriteString(requestId.ToString());
        xmlTextWriter.WriteEndElement();
        xmlTextWriter.WriteEndElement();
        xmlTextWriter.Close();
        SendRaw(stringWriter.ToString());
        return requestId;
    }
    
    // Process the receive queue and fire callbacks in the order received.
    public void LookForCallback() {
        // Queued events are delivered on the calling thread. Unity's SendMessage needs the main
        // thread, so call this from an Update loop.
        if (connection != null) {
            connection.DispatchMessages();
        }
    }

    /////////////////////////////////////////////////////////
    #region INTERNAL_CALLBACK_HANDLERS

    // Receive messages and fire associated events.
    private void InternalStep(ServerEvent message) {
        // If the message is a "registration OK" message, store the connection ID.
        if (message.Event == EventCode.UzoneConnected) {
            // Both parsers put a string in Data for UzoneConnected. The ID is stored before
            // callbacks run, so a UzoneConnected callback already sees it.
            clientId = (string) message.Data;
        }

        // ReSharper disable once UseIndexedProperty
        if (callbacks.TryGetValue (message.Event, out EventCallback cb)) {
            try {
                // A throwing callback is logged and dropped, so the remaining queue and the object
                // messages still go out.
                cb(message.Data);
            } catch (Exception e) {
                Debug.LogError("Exception in callback: " + message.Event.ToString("G") + "\nReason: " + e.Message);
            }
        }

        string message_type = "";
        switch (message.Event) {
            case EventCode.UzoneConnected:
                message_type = "uZone_OnConnected";
                break;
            case EventCode.UzoneDisconnected:
                message_type = "uZone_OnDisconnected";
                break;
            case EventCode.UzoneNodeConnected:
                message_type = "uZone_OnNodeConnected";
                break;
            case EventCode.UzoneNodeDisconnected:
                message_type = "uZone_OnNodeDisconnected";
                break;
            case EventCode.UzoneInstanceStarted:
                message_type = "uZone_OnInstanceStarted";
                break;
            case EventCode.UzoneInstanceStopped:
                message_type = "uZone_OnInstanceStopped";
                break;
            case EventCode.UzoneInstanceTypeList:
                message_type = "uZone_OnInstanceTypeListReceived";
                break;
            case EventCode.UzoneNodeList:
                message_type = "uZone_OnNodeListReceived";
                break;
            case EventCode.UzoneInstanceList:
                message_type = "uZone_OnInstanceListReceived";
                break;
            case EventCode.UzoneError:
                message_type = "uZone_OnError";
                break;
            default:
                // Codes without a message name, such as UzoneTerminate, reach only the callback,
                // not the game objects.
                return;
        }
        
        foreach (GameObject obj in associatedObjects.ToArray()) {
            // Objects without a matching method are passed over instead of raising an error.
            obj.SendMessage(message_type, message.Data, SendMessageOptions.DontRequireReceiver);
        }
    }

    #endregion
}
