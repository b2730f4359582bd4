using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using UnityEngine;
using uZone;
using uZone.Exceptions;
using Xunit;

// InstanceManager and the engine stand-in's frame loop are static: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Listens as a game script does and records what reaches it; the tests' callbacks record here too.
public class Recorder : MonoBehaviour {
    /// <summary>
    /// Each name is the listener method's name, the EventCode name for callbacks, or a label a test
    /// chose.
    /// </summary>
    public readonly List<(string name, object data)> received = new List<(string, object)>();

    public void Add(object data, [CallerMemberName] string name = "") {
        received.Add((name, data));
    }

    // Runs frames, as the engine does, until something of that name has arrived; returns its data.
    public object Await(string name) {
        // 250 frames at 20 ms each allow about five seconds before the wait fails.
        for (int frame = 0; frame < 250; frame++) {
            // Only the oldest entry of that name is taken out, so entries of other names stay for
            // later waits.
            int index = received.FindIndex(entry => entry.name == name);
            if (index >= 0) {
                object data = received[index].data;
                received.RemoveAt(index);
                return data;
            }
            // A frame that reports a quit fails the test here; the tests that expect a quit run
            // that frame themselves.
            Assert.True(Application.RunFrame());
            Thread.Sleep(20);
        }
        throw new TimeoutException("Nothing named " + name + " arrived");
    }

    private void uZone_OnConnected(object data) => Add(data);
    private void uZone_OnDisconnected(object data) => Add(data);
    private void uZone_OnNodeConnected(object data) => Add(data);
    private void uZone_OnNodeDisconnected(object data) => Add(data);
    private void uZone_OnNodeListReceived(object data) => Add(data);
    private void uZone_OnInstanceStarted(object data) => Add(data);
    private void uZone_OnError(object data) => Add(data);
    private void uZone_OnTerminate(object data) => Add(data);
}

// A game script that stops listening when it hears of a new node or of its own end.
public class Leaver : MonoBehaviour {
    /// <summary>
    /// Each handler removes its own GameObject while the message is still being delivered.
    /// </summary>
    private void uZone_OnNodeConnected(object data) => InstanceManager.RemoveListener(gameObject);
    private void uZone_OnTerminate(object data) => InstanceManager.Server.RemoveListener(gameObject);
}

public class InstanceManagerTests {
    private readonly int port;
    private readonly ManagerServer manager;
    private readonly GameObject listener = new GameObject("listener");
    private readonly Recorder recorder;

    // A manager stand-in with two nodes on a free loopback port, and a fresh client whose every
    // event reaches the recorder through a callback, named by its EventCode, and a listener.
    public InstanceManagerTests() {
        // Port 0 lets the system choose a free port, and the probe is stopped so the manager can
        // bind it.
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        port = ((IPEndPoint) probe.LocalEndpoint).Port;
        probe.Stop();
        manager = new ManagerServer(port, new string[0]);
        manager.Start();
        // The words after the address are the node's instance types: only alpha offers pong, as
        // ListAvailableNodes("pong") later finds.
        manager.Command("node 0.1.0 alpha 127.0.0.1 pong chess");
        manager.Command("node 0.2.0 beta 127.0.0.2 chess");

        InstanceManager.Initialise();
        // InstanceManager is static, so the reset clears what an earlier test left. It also drops
        // listeners and callbacks, which is why Listen comes after it and runs again after the
        // reset in ConnectRegistersAndDisconnectIsReported.
        InstanceManager.Debug.ResetGlobalState();
        recorder = listener.AddComponent<Recorder>();
        Listen();
    }

    private void Listen() {
        InstanceManager.AddListener(listener);
        foreach (EventCode code in Enum.GetValues<EventCode>()) {
            // The foreach variable is fresh on each pass, so each callback records under its own
            // code.
            InstanceManager.SetCallback(code, data => recorder.Add(data, code.ToString()));
        }
    }

    private string Connect(string lobbyId = null) {
        if (lobbyId == null) {
            InstanceManager.Connect("127.0.0.1", port);
        } else {
            InstanceManager.Connect("127.0.0.1", port, lobbyId);
        }
        string id = (string) recorder.Await("UzoneConnected");
        // The callback and the listener message carry the same registered id.
        Assert.Equal(id, recorder.Await("uZone_OnConnected"));
        return id;
    }

    private GameInstance Start(string type, string node) {
        int requestId = InstanceManager.StartGameInstance(type, node);
        GameInstance instance = (GameInstance) recorder.Await("UzoneInstanceStarted");
        // The returned request id comes back in the started instance, which ties each answer to
        // its request.
        Assert.Equal(requestId, instance.requestId);
        return instance;
    }

    [Fact]
    public void ConnectRegistersAndDisconnectIsReported() {
        Assert.Equal("1.1.0", Connect());
        Assert.True(InstanceManager.isConnected);
        Assert.True(InstanceManager.isListening);

        InstanceManager.Disconnect();
        recorder.Await("uZone_OnDisconnected");
        Assert.False(InstanceManager.isConnected);

        InstanceManager.Debug.ResetGlobalState();
        Listen();
        // With a lobby id, that id is the one registered. An id shaped like "0.5.0" is accepted,
        // while "lobby" is refused.
        Assert.Equal("0.5.0", Connect("0.5.0"));
    }

    [Fact]
    public void ListsTypesNodesAndInstancesAndStopsByFilter() {
        Connect();
        InstanceManager.ListInstanceTypes();
        Assert.Equal(new List<string> { "pong", "chess" }, recorder.Await("UzoneInstanceTypeList"));

        InstanceManager.ListAvailableNodes("pong");
        Assert.Equal("0.1.0", Assert.Single((List<Node>) recorder.Await("uZone_OnNodeListReceived")).id);

        GameInstance pong = Start("pong", "0.1.0");
        GameInstance chess = Start("chess", "0.2.0");
        Assert.Equal(("0.2.0:0.2.0", "127.0.0.2", port + 101), (chess.id, chess.ip, chess.port));
        InstanceManager.ListNodeInstances("0.2.0");
        Assert.Equal(chess.id, Assert.Single((List<GameInstance>) recorder.Await("UzoneInstanceList")).id);
        InstanceManager.ListInstances("pong");
        Assert.Equal(pong.id, Assert.Single((List<GameInstance>) recorder.Await("UzoneInstanceList")).id);

        // Only chess stops here. StopAllInstances then has just pong left, so each stop gives one
        // answer.
        InstanceManager.StopGameTypeInstances("chess");
        Assert.Equal(chess.id, recorder.Await("UzoneInstanceStopped"));
        InstanceManager.StopAllInstances();
        Assert.Equal(pong.id, recorder.Await("UzoneInstanceStopped"));
    }

    [Fact]
    public void StartedInstanceCarriesItsRequestAndStops() {
        Connect();
        int requestId = InstanceManager.StartGameInstance("chess", "0.2.0", new List<string> { "-a", "1" });
        GameInstance instance = (GameInstance) recorder.Await("uZone_OnInstanceStarted");
        Assert.Equal((requestId, "0.2.0:0.1.0", "0.2.0", "chess"), (instance.requestId, instance.id, instance.nodeID, instance.type));

        InstanceManager.StopInstance(instance.id);
        Assert.Equal(instance.id, recorder.Await("UzoneInstanceStopped"));
    }

    [Fact]
    public void ErrorAnswerGivesItsErrorCode() {
        Connect();
        // No node offers tetris, so the answer is an error, delivered to both the callback and the
        // listener.
        InstanceManager.StartGameInstance("tetris");
        Assert.Equal(ErrorCode.GameNotAvailable, recorder.Await("UzoneError"));
        Assert.Equal(ErrorCode.GameNotAvailable, recorder.Await("uZone_OnError"));
    }

    [Fact]
    public void ArgumentChecksThrow() {
        // This test never connects, so a request throws ServerException instead of being sent.
        Assert.Throws<ServerException>(() => InstanceManager.ListInstanceTypes());
        Assert.Throws<ArgumentNullException>(() => InstanceManager.Connect(null, port));
        Assert.Throws<ArgumentException>(() => InstanceManager.Connect("127.0.0.1", port, "lobby"));
        // "alpha" is a node's hostname, not its id, and is refused.
        Assert.Throws<ArgumentException>(() => InstanceManager.ListNodeInstances("alpha"));
        Assert.Throws<ArgumentException>(() => InstanceManager.StopInstance("0.1.0"));
        // A null argument list throws rather than counting as no arguments.
        Assert.Throws<ArgumentNullException>(() => InstanceManager.StartGameInstance("pong", "0.1.0", null));
    }

    [Fact]
    public void NodePushesReachCallbacksAndListenersUntilRemoved() {
        Connect();
        GameObject leaver = new GameObject("leaver");
        leaver.AddComponent<Leaver>();
        InstanceManager.AddListener(leaver);
        manager.Command("node 0.3.0 gamma 127.0.0.3 go");
        // The leaver removed itself on this push, yet the recorder still hears it: a removal
        // during delivery does not cut delivery short.
        Node node = (Node) recorder.Await("uZone_OnNodeConnected");
        Assert.Equal(("0.3.0", "gamma", "127.0.0.3"), (node.id, node.hostname, node.ip));
        Assert.Equal("0.3.0", ((Node) recorder.Await("UzoneNodeConnected")).id);
        manager.Command("drop 0.3.0");
        Assert.Equal("0.3.0", recorder.Await("uZone_OnNodeDisconnected"));
        Assert.Equal("0.3.0", recorder.Await("UzoneNodeDisconnected"));

        // Removed ones: the type list answer comes after the push, so the push was delivered by then.
        InstanceManager.DeleteCallback(EventCode.UzoneNodeConnected);
        Assert.True(InstanceManager.RemoveListener(listener));
        manager.Command("node 0.3.0 gamma 127.0.0.3 go");
        InstanceManager.ListInstanceTypes();
        recorder.Await("UzoneInstanceTypeList");
        Assert.Empty(recorder.received);

        // With every callback gone, only the listener records the drop, and the later Empty check
        // shows the deleted callbacks stayed silent.
        InstanceManager.ResetCallbacks();
        InstanceManager.AddListener(listener);
        manager.Command("drop 0.3.0");
        recorder.Await("uZone_OnNodeDisconnected");
        // After ClearListeners, only the "types" callback remains, so the node push that follows
        // reaches nothing.
        InstanceManager.ClearListeners();
        InstanceManager.SetCallback(EventCode.UzoneInstanceTypeList, data => recorder.Add(data, "types"));
        manager.Command("node 0.3.0 gamma 127.0.0.3 go");
        InstanceManager.ListInstanceTypes();
        recorder.Await("types");
        Assert.Empty(recorder.received);
    }

    [Fact]
    public void GameServerRegistersReconnectsTerminatesAndStops() {
        Connect();
        GameInstance first = Start("pong", "0.1.0");
        GameInstance second = Start("chess", "0.1.0");
        GameObject gameServer = new GameObject("game server");
        Recorder server = gameServer.AddComponent<Recorder>();
        GameObject leaver = new GameObject("leaver");
        leaver.AddComponent<Leaver>();
        InstanceManager.Server.AddListener(leaver);
        InstanceManager.Server.AddListener(gameServer);
        InstanceManager.Server.SetCallback(EventCode.UzoneTerminate, data => server.Add(data, "terminate"));

        // As the node launches it: the start line on standard input.
        Console.SetIn(new StringReader($"<start><id>{first.id}</id><port>{port + 1}</port>"
            + $"<external_port>{first.port}</external_port><reqid>{first.requestId}</reqid></start>\n"));
        InstanceManager.Server.Initialise();
        Assert.Equal(first.id, server.Await("uZone_OnConnected"));
        Assert.Equal((first.id, port + 100), (InstanceManager.Server.instanceId, InstanceManager.Server.gameServerPort));
        Assert.True(InstanceManager.Server.isConnected);

        // Drops the connection from this side; Reconnect then registers again under the same
        // instance id.
        InstanceManager.Server.Debug.Disconnect();
        server.Await("uZone_OnDisconnected");
        InstanceManager.Server.Reconnect();
        Assert.Equal(first.id, server.Await("uZone_OnConnected"));

        // The node terminates the game server before the manager answers the client, and the quit
        // that follows disconnects the client too, so the answer is not awaited here.
        InstanceManager.StopInstance(first.id);
        server.Await("terminate");
        server.Await("uZone_OnTerminate");
        // The terminate quits the game, so this frame reports the quit.
        Assert.False(Application.RunFrame());

        // A game server that quits by itself tells its node, which drops the instance.
        Console.SetIn(new StringReader($"<start><id>{second.id}</id><port>{port + 1}</port></start>\n"));
        InstanceManager.Server.Initialise();
        Assert.Equal(second.id, server.Await("uZone_OnConnected"));
        Application.Quit();
        Assert.False(Application.RunFrame());
        // The quit disconnected the client, so it connects again. The empty list shows that both
        // the stopped instance and the dropped one are gone.
        Connect();
        InstanceManager.ListAllInstances();
        Assert.Empty((List<GameInstance>) recorder.Await("UzoneInstanceList"));

        // A node that resets the connection: the game server reconnects and hears from it again.
        TcpListener node = new TcpListener(IPAddress.Loopback, 0);
        node.Start();
        Console.SetIn(new StringReader($"<start><id>{second.id}</id><port>{((IPEndPoint) node.LocalEndpoint).Port}</port></start>\n"));
        InstanceManager.Server.Initialise();
        // The five-second cancellation fails the test if the game server never connects, instead
        // of blocking forever.
        Socket Accept() => node.AcceptSocketAsync(new CancellationTokenSource(5000).Token).AsTask().Result;
        byte[] body = Encoding.UTF8.GetBytes($"<message><registered>{second.id}</registered></message>");
        Socket reset = Accept();
        // A frame is two length bytes, zero then the body length, followed by the UTF-8 body; this
        // holds only while the body is under 256 bytes.
        reset.Send([0, (byte) body.Length, ..body]);
        Assert.Equal(second.id, server.Await("uZone_OnConnected"));
        // Cleared so the next wait cannot pick up an earlier entry.
        server.received.Clear();
        // Zero linger makes Close reset the connection instead of closing it gracefully.
        reset.LingerState = new LingerOption(true, 0);
        reset.Close();
        server.Await("uZone_OnDisconnected");
        InstanceManager.Server.Reconnect();
        // Reconnect opens a new connection on the same listener, which has to register again.
        Accept().Send([0, (byte) body.Length, ..body]);
        Assert.Equal(second.id, server.Await("uZone_OnConnected"));
        node.Stop();
    }
}
