using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using System.Text;
using System.Linq;
using System.Threading;
using System.Text.RegularExpressions;
using uZone;
using uZone.Exceptions;
using UnityEngine;

// Start parameters handed to a game instance.
internal sealed class StartupArgs {
    public int NodePort;
    public string Id;
    public int ReqId;
    public int ExternalPort;

    /// <summary>
    /// Every field starts at zero or empty. ParseStartInfo overwrites only fields whose tag is
    /// present.
    /// </summary>
    internal StartupArgs() {
        NodePort = 0;
        ReqId = 0;
        Id = "";
        ExternalPort = 0;
    }

    internal StartupArgs(int port, int reqId, string id, int externalPort) {
        NodePort = port;
        ReqId = reqId;
        Id = id;
        ExternalPort = externalPort;
    }
}

// XML decoder for uZone-format messages.
internal  static class MessageHelper {
    
    // Decode a received uZone-format message.
    // If the message is in an unknown format, returns by constructing an EventCode.UzoneError-type `ServerEvent` and receiving
    // 		ErrorCode.BadMessageHeader from the decoder.
    // If the message is in a known format but does not contain valid uZone data or cannot be parsed, returns by constructing an
    // 		EventCode.UzoneError-type `ServerEvent` and receiving ErrorCode.BadMessageBody from the decoder.
    public static ServerEvent Parse(string rawText) {
        // Created before the reader so the XmlException handler below can fill it in and return
        // it.
        ServerEvent message = new ServerEvent();
        try {
            using (XmlReader xml = XmlReader.Create(new StringReader(rawText))) {
                // Advance to the first tag we encounter, whatever it may be.
                while (xml.Name != "reply" && xml.Name != "message") {
                    // The loop stops at the first element named reply or message. If the input
                    // ends first, the result is BadMessageHeader.
                    if (!xml.Read()) {
                        message.Event = EventCode.UzoneError;
                        message.Data = ErrorCode.BadMessageHeader;
                        return  message;
                    }
                }

                // The reader is left on the root tag. Each body parser steps inside it with its
                // first Read.
                if (xml.Name == "reply") {
                    message = ParseReplyBody(xml);
                } else {
                    message = ParseMessageBody(xml);
                }
                
                xml.Close();
                return message;
            }
        }
        // Raised if the received document is invalid.
        catch (XmlException) {
            // Only XmlException becomes BadMessageBody. Other exception types from the body
            // parsers propagate to the caller.
            message.Event = EventCode.UzoneError;
            message.Data = ErrorCode.BadMessageBody;
            return message;
        }
    }
    
    // Decode message data from a uZone `<message>` tag.
    public static ServerEvent ParseMessageBody(XmlReader xml) {
        ServerEvent message = new ServerEvent();

        // Skip the initial tag.
        xml.Read();
        // The loop ends at the first node that is not a start tag, normally the closing
        // </message>. Each case must move the reader past its element, or the loop repeats on it.
        while (xml.IsStartElement()) {
            switch (xml.Name) {
                case "reqid":
                    try {
                        // A non-integer reqid leaves RequestId at 0. InstanceClient numbers
                        // requests from 1, so 0 matches no request.
                        message.RequestId = xml.ReadElementContentAsInt();
                    } catch (Exception ) {
                        message.RequestId = 0;
                        xml.Skip();
                    }
                    break;
                case "terminate":
                    message.Event = EventCode.UzoneTerminate;
                    xml.Skip();
                    break;
                case "registered":
                    message.Event = EventCode.UzoneConnected;
                    // Data holds the inner markup of <registered> as a string. InstanceClient
                    // stores it as the client ID.
                    message.Data = xml.ReadInnerXml();
                    break;
                default:
                    // Badly formatted message body.
                    message.Event = EventCode.UzoneError;
                    // Parsing continues after this, so a later recognised tag can still overwrite
                    // Event.
                    message.Data = ErrorCode.BadMessageBody;
                    xml.Skip();
                    break;
            }
        }
        return message;
    }
    
    // Decode reply data from a uZone `<reply>` tag.
    public static ServerEvent ParseReplyBody(XmlReader xml) {
        ServerEvent message = new ServerEvent();
        // Skip the initial tag.
        xml.Read();
        while (xml.IsStartElement()) {
            switch (xml.Name) {
                case "reqid":
                    try {
                        // A bad reqid leaves RequestId at 0. This path has no Skip after the
                        // failure.
                        message.RequestId = xml.ReadElementContentAsInt();
                    } catch {
                        message.RequestId = 0;
                    }
                    break;
                case "registered":
                    message.Event = EventCode.UzoneConnected;
                    // Data is the text of the first <id> found after <registered>.
                    xml.ReadToFollowing("id");
                    message.Data = xml.ReadElementString();
                    xml.Skip();
                    break;
                case "terminate":
                    message.Event = EventCode.UzoneTerminate;
                    xml.Skip();
                    break;
                case "node_disconnected":
                    message.Event = EventCode.UzoneNodeDisconnected;
                    xml.ReadToFollowing("id");
                    message.Data = xml.ReadElementContentAsString();
                    xml.Skip();
                    break;
                case "node_connected":
                    message.Event = EventCode.UzoneNodeConnected;
                    xml.ReadToFollowing("node");
                    message.Data = ParseNode(xml.ReadSubtree());
                    xml.Skip();
                    xml.ReadEndElement();
                    break;
                case "started":
                    message.Event = EventCode.UzoneInstanceStarted;
                    xml.ReadToFollowing("instance");
                    // The instance takes the RequestId read so far. The reply's <reqid> must come
                    // before <started> for the instance to carry it; otherwise it gets 0.
                    message.Data = ParseInstance(xml.ReadSubtree());
                    ((GameInstance) message.Data).SetRequestId(message.RequestId);
                    xml.Skip();
                    xml.ReadEndElement();
                    break;
                case "stopped":
                    message.Event = EventCode.UzoneInstanceStopped;
                    xml.ReadToFollowing("id");
                    message.Data = xml.ReadElementContentAsString();
                    xml.ReadEndElement();
                    break;
                case "available_types":
                    message.Event = EventCode.UzoneInstanceTypeList;
                    // Each type is a child element whose tag name, not its text, is the type. For
                    // example, <available_types><a/><b/></available_types> gives ["a", "b"]. One
                    // Read per child expects empty child elements.
                    xml.Read();
                    List<string> types = new List<string>();
                    while (xml.IsStartElement()) {
                        types.Add(xml.Name);
                        xml.Read();
                    }
                    message.Data = types;
                    xml.Skip();
                    break;
                case "node_list":
                    message.Event = EventCode.UzoneNodeList;
                    List<Node> nodes = new List<Node>();
                    // ReadToFollowing searches to the end of the document, not just inside
                    // <node_list>. Every later <node> is collected, and the outer loop then stops
                    // at end of input.
                    while (xml.ReadToFollowing("node")) {
                        nodes.Add(ParseNode(xml.ReadSubtree()));
                    }
                    message.Data = nodes;
                    break;
                case "instance_list":
                    message.Event = EventCode.UzoneInstanceList;
                    List<GameInstance> instances = new List<GameInstance>();
                    // As with node_list, this collects every <instance> up to the end of the
                    // document.
                    while (xml.ReadToFollowing("instance")) {
                        instances.Add(ParseInstance(xml.ReadSubtree()));
                    }

                    message.Data = instances;
                    break;
                case "error":
                    message.Event = EventCode.UzoneError;
                    // ParseErrorCode consumes the whole <error> element.
                    message.Data = ParseErrorCode(xml);
                    break;
                default:
                    // Badly formatted message body.
                    message.Event = EventCode.UzoneError;
                    message.Data = ErrorCode.BadMessageBody;
                    xml.Skip();
                    break;
            }
        }
        return message;
    }
    
    // Decode error data from a uZone `<error>` tag.
    public static ErrorCode ParseErrorCode(XmlReader xml) {
        // The match is exact and case-sensitive; any other text maps to UnknownError.
        string str = xml.ReadElementContentAsString();
        switch (str) {
            case "InstanceStartFailed":
                return ErrorCode.InstanceStartFailed;
            case "GameNotAvailable":
                return ErrorCode.GameNotAvailable;
            case "NodeNotAvailable":
                return ErrorCode.NodeNotAvailable;
            case "NoPortAvailable":
                return ErrorCode.NoPortAvailable;
            case "BadInstanceIdFormat":
                return ErrorCode.BadInstanceIdFormat;
            default:
                return ErrorCode.UnknownError;
        }
    }
    
    // Decode instance data from a uZone `<instance>` tag.
    public static GameInstance ParseInstance(XmlReader xml) {
        GameInstance instanceData = new GameInstance();
        // Callers pass a ReadSubtree reader, which starts before its first node. ReadToFollowing
        // lands on <instance> itself, and Read steps to its first child.
        xml.ReadToFollowing("instance");
        xml.Read();
        while (xml.IsStartElement()) {
            switch (xml.Name) {
                case "id":
                    // ReadElementString accepts text-only content. A child element raises
                    // XmlException, which Parse turns into BadMessageBody.
                    instanceData.SetId(xml.ReadElementString());
                    break;
                case "node":
                    instanceData.SetNodeId(xml.ReadElementString());
                    break;
                case "type":
                    instanceData.SetType(xml.ReadElementString());
                    break;
                case "ip":
                    instanceData.SetIp(xml.ReadElementContentAsString());
                    break;
                case "port":
                    // A non-integer port raises XmlException, so the whole message becomes
                    // BadMessageBody.
                    instanceData.SetPort(xml.ReadElementContentAsInt());
                    break;
                // Unknown tags are skipped, so extra fields from the server are ignored.
                default:
                    xml.Skip();
                    break;
            }
        }
        return instanceData;
    }
    
    // Decode node data from a uZone `<node>` tag.
    public static Node ParseNode(XmlReader xml) {
        Node nodeData = new Node();
        // Positioned the same way as in ParseInstance.
        xml.ReadToFollowing("node");
        xml.Read();
        while (xml.IsStartElement()) {
            switch (xml.Name) {
                case "id":
                    nodeData.SetId(xml.ReadElementContentAsString());
                    break;
                case "hostname":
                    nodeData.SetHostname(xml.ReadElementContentAsString());
                    break;
                case "host":
                    // The <host> tag supplies the node's IP.
                    nodeData.SetIp(xml.ReadElementContentAsString());
                    break;
                case "games":
                    // Game types are child tag names, as in available_types. The Skip after the
                    // loop moves past the closing </games>.
                    xml.Read();
                    while (xml.IsStartElement()) {
                        nodeData.instanceTypes.Add(xml.Name);
                        xml.Read();
                    }
                    xml.Skip();
                    break;
                case "instances":
                    xml.Read();
                    // Only <id> children are read. ReadEndElement then requires </instances> as
                    // the next node.
                    while (xml.IsStartElement("id")) {
                        nodeData.instances.Add(xml.ReadElementString());
                    }

                    xml.ReadEndElement();
                    break;
                default:
                    xml.Skip();
                    break;
            }
        }
        return nodeData;
    }
    
    // Check to see if a string contains a valid uZone address.
    public static bool IsNodeIdCorrect(string id) {
        Regex rgx = new Regex(@"\b(?:\d{1,10}\.){2}\d{1,10}\b");
        return  rgx.IsMatch(id);
    }
    
    // Check to see if a string contains a valid uZone address
    public static bool IsInstanceIdCorrect(string id) {
        Regex rgx = new Regex(@"\b(?:\d{1,10}\.){2}\d{1,10}\:(\d{1,10}\.){2}\d{1,10}\b");
        return  rgx.IsMatch(id);
    }

    // Decode the start parameters of a game instance from a `<start>` tag.
    public static StartupArgs ParseStartInfo(string startInfo) {
        using (XmlReader xml = XmlReader.Create(new StringReader(startInfo))) {
            // Find the root tag. Should happen immediately, anything else is an error which should be caught by the
            // 	parent caller.
            xml.ReadToFollowing("start");
            if (xml.Name != "start") {
                throw new ArgumentException("Badly formatted input");
            }
            xml.Read();
            
            // Loop through message contents.
            StartupArgs message = new StartupArgs();
            // Tags may come in any order, and missing ones keep the StartupArgs defaults. A
            // non-integer port, external_port or reqid throws XmlException to the caller.
            while (xml.IsStartElement()) {
                switch (xml.Name) {
                    case "id":
                        message.Id = xml.ReadElementContentAsString();
                        break;
                    case "port":
                        message.NodePort = xml.ReadElementContentAsInt();
                        break;
                    case "external_port":
                        message.ExternalPort = xml.ReadElementContentAsInt();
                        break;
                    case "reqid":
                        message.ReqId = xml.ReadElementContentAsInt();
                        break;
                    default:
                        xml.Skip();
                        continue;
                }
            }

            return message;
        }
    }
}

// Class to encapsulate a connection to a uZone server.
internal sealed class ServerConnection {
    /// <summary>
    /// Largest single read. It must not exceed the length of ReceiveState.Buffer, because every
    /// read writes from offset 0 up to this many bytes.
    /// </summary>
    private const int MaxBufferSize = 1024;

    // ReSharper disable once InconsistentNaming
    private Socket activeSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
    private string host;
    private int port;
    /// <summary>
    /// Prevents a second receive chain on the same socket. It is cleared only in Disconnect.
    /// </summary>
    private bool isReceiving;
    
    // Queue for messages that needs to be dispatched at next `Update()`.
    private Queue<ServerEvent> messageQueue = new Queue<ServerEvent>();
    /// <summary>
    /// Enqueue runs on socket callback threads and DispatchMessages on the caller's thread; both
    /// take the write lock.
    /// </summary>
    private readonly ReaderWriterLockSlim queueLock = new ReaderWriterLockSlim();
    
    // Function to run for each received message.
    public ServerEventHandler OnMessage;

    // Function to run when the Socket is connected to the server.
    public RegisterHandler OnConnected;

    // Create a new connection object.
    public ServerConnection(string h, int p, RegisterHandler onConnectedFunction = null, ServerEventHandler callback = null) {
        // Store connection parameters.
        host = h;
        port = p;
        OnMessage = callback;
        OnConnected = onConnectedFunction;
    }
    
    // Check to see if a connection is established.
    public bool IsSocketConnected() {
        return activeSocket != null && activeSocket.Connected;
    }
    
    // Check to see if the connection is receiving messages.
    public bool IsReceiving() {
        return activeSocket != null && isReceiving;
    }
    
    // Open a TCP connection to a uZone server at `host:port`.
    public void Connect() {
        // A fresh socket is created per Connect, since a closed socket cannot be reopened. The
        // callbacks use this field, not the state object passed in.
        activeSocket?.Close();
        activeSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        // A literal IP skips name resolution; anything else is resolved as a host name by
        // BeginConnect.
        if (IPAddress.TryParse(host, out var ipAddress)) {
            activeSocket.BeginConnect(ipAddress, port, ConnectCallback, activeSocket);
        } else {
            activeSocket.BeginConnect(host, port, ConnectCallback, activeSocket);
        }
    }
    
    // Handle connection to the server.
    private void ConnectCallback(IAsyncResult ar) {
        try {
            // This runs on a socket callback thread, and so does OnConnected. OnConnected must be
            // set, because any exception from it is logged as a connect failure.
            activeSocket.EndConnect(ar);
            if (IsSocketConnected()) {
                // Start listening, unless the connection is already listening.
                StartReceive();
                // If connection was successful, notify the owner.
                OnConnected();
            }
        } catch (Exception e) {
            Debug.LogWarning("Unable to connect: " + e);
        }
    }
    
    // Disconnect and close the client connection.
    public void Disconnect() {
        isReceiving = false;
        if (IsSocketConnected()) {
            try {
                activeSocket.Shutdown(SocketShutdown.Both);
                activeSocket.Close();
            } catch (Exception e) {
                Debug.LogError("Error in disconnect: " + e);
                Debug.LogError("Forcing disconnect");
                activeSocket = null;
            }
        } else if (activeSocket != null) {
            // A socket that failed is no longer connected, but it is still open.
            activeSocket.Close();
        }
        // Queued even when no socket was connected, so the owner gets UzoneDisconnected at its
        // next dispatch.
        Enqueue(new ServerEvent(EventCode.UzoneDisconnected, null));
    }
    
    // Set the client to listen for incoming traffic to trigger the ReceiveCallback event.
    public void StartReceive() {
        if (!isReceiving && IsSocketConnected()) {
            isReceiving = true;
            ReceiveState state = new ReceiveState();
            try {
                // Every message starts with a 2-byte length header, so the first read asks for
                // exactly 2 bytes.
                activeSocket.BeginReceive(state.Buffer, 0, 2, SocketFlags.None, ReceiveCallback, state);
            } catch (Exception e) {
                Debug.LogError("Error occurred while trying to listen to incoming traffic: " + e);
                Disconnect();
            }
        }
    }
    
    // Callback for when a segment of data is received.
    private void ReceiveCallback(IAsyncResult ar) {
        try {
            ReceiveState state = (ReceiveState) ar.AsyncState;
            // ExpectedSize -1 means the header is still being read. After that, BytesReceived
            // restarts at 0 and counts body bytes.
            int bytesRead = activeSocket.EndReceive(ar);
            state.BytesReceived += bytesRead;
            if (bytesRead > 0) {
                if (state.ExpectedSize == -1) {
                    if (state.BytesReceived >= 2) {
                        // Big-endian 16-bit length, so at most 65535. For example, header bytes
                        // 0x01 0x2C give 300.
                        state.ExpectedSize = state.Buffer[0] * 256 + state.Buffer[1];
                        if (state.ExpectedSize < 0)
                            throw new ServerRequestException("Badly formatted response header: negative size");
                        state.BytesReceived = 0;
                        // Determine 'optimal' next read: read 1024 bytes at the time until we get far from "ExpectedSize"
                        int read = state.ExpectedSize < MaxBufferSize ? state.ExpectedSize : MaxBufferSize;
                        activeSocket.BeginReceive(state.Buffer, 0, read, SocketFlags.None, ReceiveCallback, state);
                    } else {
                        // Only one header byte arrived, so the second is read into the next slot.
                        activeSocket.BeginReceive(state.Buffer, state.BytesReceived, 2 - state.BytesReceived, SocketFlags.None, ReceiveCallback, state);
                    }
                } else if (state.ExpectedSize > 0) {
                    char[] chars = new char[bytesRead];
                    state.Content.Append(chars, 0, state.Decoder.GetChars(state.Buffer, 0, bytesRead, chars, 0));
                    if (state.BytesReceived < state.ExpectedSize) {
                        int read = state.ExpectedSize - state.BytesReceived > MaxBufferSize ? MaxBufferSize : state.ExpectedSize - state.BytesReceived;
                        activeSocket.BeginReceive(state.Buffer, 0, read, SocketFlags.None, ReceiveCallback, state);
                    } else {
                        // The body is complete: parse it, queue it, then restart with a fresh
                        // state so Content does not carry over.
                        ServerEvent message = MessageHelper.Parse(state.Content.ToString());
                        Enqueue(message);
                        ReceiveState nextState = new ReceiveState();
                        activeSocket.BeginReceive(nextState.Buffer, 0, 2, SocketFlags.None, ReceiveCallback, nextState);
                    }
                } else {
                    Debug.Log("Connection shutdown by uZone.");
                    Disconnect();
                }
            } else {
                // Zero bytes read means the server closed the connection.
                Debug.Log("Connection shutdown by uZone");
                Disconnect ();
            }
        } catch (SocketException se) {
            Debug.LogWarning("Connection to uZone lost: " + se);
            Disconnect();
        } catch (ServerRequestException ex) {
            Debug.LogError("Critical error occured while receiving data: " + ex);
            Debug.Log("Disconnecting");
            Disconnect();
        } catch (ObjectDisposedException) {
        } catch (NullReferenceException) {
        } catch (Exception e) {
            Debug.LogError("Unknown exception caught in connection: " + e);
        }
    }

    // Send a message to the server, prefixed with its two-byte length.
    public void Send(string message) {
        byte[] body = Encoding.UTF8.GetBytes(message);
        byte[] packet = new byte[body.Length + 2];
        // The first two bytes hold the body length in big-endian order, for example 300 bytes
        // gives 0x01 0x2C. The length must fit in 16 bits to match the receiver.
        packet[0] = (byte) (body.Length / 256);
        packet[1] = (byte) body.Length;
        Array.Copy(body, 0, packet, 2, body.Length);
        try {
            activeSocket.BeginSend(packet, 0, packet.Length, SocketFlags.None, SendCallback, activeSocket);
        } catch (Exception e) {
            Debug.LogError("Exception caught trying to send data: " + e);
            Debug.LogError("Request disposed");
        }
    }

    private void SendCallback(IAsyncResult ar) {
        try {
            activeSocket.EndSend(ar);
        } catch (Exception e) {
            Debug.LogError("Exception caught trying to send data: " + e);
            Debug.LogError("Request disposed");
        }
    }

    // Empty the receive queue and fire events in the order they were received.
    public void DispatchMessages() {
        queueLock.EnterWriteLock();
        try {
            while (messageQueue.Count > 0) {
                // Handlers run while the write lock is held, so a socket thread calling Enqueue
                // waits until the whole queue is drained. OnMessage must be set before the first
                // message arrives.
                OnMessage(messageQueue.Dequeue());
            }
        } finally {
            queueLock.ExitWriteLock();
        }
    }
    
    // Queue incoming messages from threaded ReceiveCallback().
    private void Enqueue(ServerEvent message) {
        queueLock.EnterWriteLock();
        try {
            messageQueue.Enqueue(message);
        } finally {
            queueLock.ExitWriteLock();
        }
    }
}

// State object for asynchronous active socket read.
// ReSharper disable once InconsistentNaming
internal sealed class ReceiveState {
    private const int MaxBufferSize = 1024;

    /// <summary>
    /// Must be at least ServerConnection.MaxBufferSize, since reads of that size land here.
    /// </summary>
    public byte[] Buffer = new byte[MaxBufferSize];
    /// <summary>
    /// Stays -1 until the 2-byte header is complete, then holds the body length.
    /// </summary>
    public int ExpectedSize = -1;
    public int BytesReceived = 0;
    public StringBuilder Content = new StringBuilder();
    /// <summary>
    /// Keeps the bytes of a character that a read cut off until the next read completes it.
    /// </summary>
    public Decoder Decoder = Encoding.UTF8.GetDecoder();
}

// Class to represent a received message.
internal sealed class ServerEvent {
    public EventCode Event;
    /// <summary>
    /// 0 when the message had no valid reqid.
    /// </summary>
    public int RequestId;
    public object Data;
    public ServerEvent() { }
    public ServerEvent(EventCode t, object d) {
        Event = t;
        Data = d;
    }
    public ServerEvent(EventCode t, object d, int r) {
        Event = t;
        Data = d;
        RequestId = r;
    }
    public override string ToString() {
        return Data?.ToString() ?? "";
    }
}
