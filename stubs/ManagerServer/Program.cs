// Stand-in for the manager and node servers, which command other machines and are not rebuilt
// here. It speaks the protocol that src/ writes and parses, on 127.0.0.1 only: clients on PORT,
// game servers on PORT+1, every message a 2-byte big-endian length and then UTF-8 XML. Nodes come
// from lines on standard input; every answer is computed from what it is sent and what it holds.
// Start: dotnet run --project stubs/ManagerServer -- PORT [GAME COMMAND...]
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using System.Xml.Linq;

public sealed class ManagerServer {
    private sealed class NodeInfo {
        public string Id, Hostname, Ip;
        public List<string> Types;
    }

    private sealed class InstanceInfo {
        public string Id, Node, Type, Ip;
        public int Port;
    }

    private readonly int port;
    // The game server to launch for each instance, or empty to launch none.
    private readonly string[] gameCommand;
    // Guards everything below; each message is handled whole while it is held.
    private readonly object stateLock = new object();
    private readonly List<NodeInfo> nodes = new List<NodeInfo>();
    private readonly List<InstanceInfo> instances = new List<InstanceInfo>();
    private readonly List<NetworkStream> clients = new List<NetworkStream>();
    private readonly Dictionary<string, NetworkStream> gameServers = new Dictionary<string, NetworkStream>();
    private int clientCount;
    private int instanceCount;
    private int nextPort;

    public ManagerServer(int port, string[] gameCommand) {
        this.port = port;
        this.gameCommand = gameCommand;
        nextPort = port + 100;
    }

    public static void Main(string[] args) {
        int port = int.Parse(args[0]);
        ManagerServer server = new ManagerServer(port, args.Skip(1).ToArray());
        server.Start();
        Console.WriteLine($"Manager stand-in: clients on 127.0.0.1:{port}, game servers on 127.0.0.1:{port + 1}");
        string line;
        while ((line = Console.ReadLine()) != null) {
            server.Command(line);
        }
        Thread.Sleep(Timeout.Infinite);
    }

    public void Start() {
        Listen(port, HandleClient);
        Listen(port + 1, HandleGameServer);
    }

    // `node ID HOSTNAME IP TYPE...` adds a node, `drop ID` removes it; registered clients are told.
    public void Command(string line) {
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        lock (stateLock) {
            if (words.Length >= 4 && words[0] == "node") {
                NodeInfo node = new NodeInfo { Id = words[1], Hostname = words[2], Ip = words[3], Types = words.Skip(4).ToList() };
                nodes.Add(node);
                Push(new XElement("reply", new XElement("node_connected", NodeXml(node))));
            } else if (words.Length == 2 && words[0] == "drop" && nodes.RemoveAll(n => n.Id == words[1]) > 0) {
                Push(new XElement("reply", new XElement("node_disconnected", new XElement("id", words[1]))));
            } else {
                Console.WriteLine("Unknown command or node: " + line);
            }
        }
    }

    private void Listen(int listenPort, Action<NetworkStream, XElement> handler) {
        TcpListener listener = new TcpListener(IPAddress.Loopback, listenPort);
        listener.Start();
        new Thread(() => {
            while (true) {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client, handler)) { IsBackground = true }.Start();
            }
        }) { IsBackground = true }.Start();
    }

    // Reads each message of one connection and hands it on; broken XML is handed on as null.
    private void Serve(TcpClient client, Action<NetworkStream, XElement> handler) {
        NetworkStream stream = client.GetStream();
        byte[] header = new byte[2];
        try {
            while (true) {
                stream.ReadExactly(header);
                byte[] body = new byte[header[0] * 256 + header[1]];
                stream.ReadExactly(body);
                XElement message;
                try {
                    message = XElement.Parse(Encoding.UTF8.GetString(body));
                } catch (XmlException) {
                    message = null;
                }
                lock (stateLock) {
                    handler(stream, message);
                }
            }
        } catch (IOException) {
        }
        lock (stateLock) {
            clients.Remove(stream);
        }
        client.Close();
    }

    private static void Send(NetworkStream stream, XElement message) {
        byte[] body = Encoding.UTF8.GetBytes(message.ToString(SaveOptions.DisableFormatting));
        byte[] data = new byte[body.Length + 2];
        data[0] = (byte) (body.Length / 256);
        data[1] = (byte) body.Length;
        body.CopyTo(data, 2);
        try {
            stream.Write(data);
        } catch (Exception e) when (e is IOException || e is ObjectDisposedException) {
        }
    }

    // Sends a message to every registered client.
    private void Push(XElement message) {
        foreach (NetworkStream client in clients) {
            Send(client, message);
        }
    }

    // The answer to a request: its reqid first, when it has one, then the content.
    private static XElement Reply(XElement request, XElement content) {
        return new XElement("reply", request?.Element("reqid"), content);
    }

    private static XElement Error(string code) {
        return new XElement("error", code);
    }

    // The node's games and instances are written in full even when empty.
    private XElement NodeXml(NodeInfo node) {
        return new XElement("node", new XElement("id", node.Id), new XElement("hostname", node.Hostname),
            new XElement("host", node.Ip),
            new XElement("games", "", node.Types.Select(type => new XElement(type))),
            new XElement("instances", "", instances.Where(i => i.Node == node.Id).Select(i => new XElement("id", i.Id))));
    }

    private static XElement InstanceXml(InstanceInfo instance) {
        return new XElement("instance", new XElement("id", instance.Id), new XElement("node", instance.Node),
            new XElement("type", instance.Type), new XElement("ip", instance.Ip), new XElement("port", instance.Port));
    }

    private void HandleClient(NetworkStream stream, XElement request) {
        string game = (string) request?.Element("game");
        string node = (string) request?.Element("node");
        XElement content;
        switch (request?.Name.LocalName) {
            case "register":
                string id = (string) request.Element("id");
                if (string.IsNullOrEmpty(id)) {
                    id = $"1.{++clientCount}.0";
                }
                if (!clients.Contains(stream)) {
                    clients.Add(stream);
                }
                content = new XElement("registered", new XElement("id", id));
                break;
            case "type_list":
                content = new XElement("available_types", nodes.SelectMany(n => n.Types).Distinct().Select(type => new XElement(type)));
                break;
            case "node_list":
                content = new XElement("node_list", nodes.Where(n => game == null || n.Types.Contains(game)).Select(NodeXml));
                break;
            case "instance_list":
                content = new XElement("instance_list", Matching(null, game, node).Select(InstanceXml));
                break;
            case "start_game":
            case "start_game_specific":
                content = StartInstance(request, game, node);
                break;
            case "stop_game":
                StopInstances(stream, request, Matching((string) request.Element("instance"), game, node));
                return;
            default:
                content = Error("UnknownError");
                break;
        }
        Send(stream, Reply(request, content));
    }

    // The instances with that ID, or else those matching each filter given.
    private List<InstanceInfo> Matching(string id, string game, string node) {
        return instances.Where(i => id != null ? i.Id == id : (game == null || i.Type == game) && (node == null || i.Node == node)).ToList();
    }

    // Starts an instance of the game on the node named, or else on the first node offering it.
    private XElement StartInstance(XElement request, string game, string nodeId) {
        NodeInfo node = nodes.FirstOrDefault(n => nodeId != null ? n.Id == nodeId : n.Types.Contains(game));
        if (node == null && nodeId != null) {
            return Error("NodeNotAvailable");
        }
        if (node == null || !node.Types.Contains(game)) {
            return Error("GameNotAvailable");
        }
        InstanceInfo instance = new InstanceInfo {
            Id = $"{node.Id}:0.{instanceCount + 1}.0", Node = node.Id, Type = game, Ip = node.Ip, Port = nextPort
        };
        if (gameCommand.Length > 0 && !Launch(instance, request)) {
            return Error("InstanceStartFailed");
        }
        instanceCount++;
        nextPort++;
        instances.Add(instance);
        return new XElement("started", InstanceXml(instance));
    }

    // Launches the game command with the request's args and writes the start line to its input.
    private bool Launch(InstanceInfo instance, XElement request) {
        ProcessStartInfo info = new ProcessStartInfo(gameCommand[0]) { RedirectStandardInput = true };
        foreach (string arg in gameCommand.Skip(1)) {
            info.ArgumentList.Add(arg);
        }
        foreach (Match arg in Regex.Matches((string) request.Element("args") ?? "", @"\[(.*?)\]")) {
            info.ArgumentList.Add(arg.Groups[1].Value);
        }
        try {
            Process process = Process.Start(info);
            XElement start = new XElement("start", new XElement("id", instance.Id), new XElement("port", port + 1),
                new XElement("external_port", instance.Port), request.Element("reqid"));
            process.StandardInput.WriteLine(start.ToString(SaveOptions.DisableFormatting));
            process.StandardInput.Flush();
            return true;
        } catch (Win32Exception) {
            return false;
        }
    }

    // Removes each instance, terminates its game server and tells the client.
    private void StopInstances(NetworkStream stream, XElement request, List<InstanceInfo> stopped) {
        if (stopped.Count == 0) {
            Send(stream, Reply(request, Error("UnknownError")));
        }
        foreach (InstanceInfo instance in stopped) {
            instances.Remove(instance);
            if (gameServers.Remove(instance.Id, out NetworkStream gameServer)) {
                Send(gameServer, new XElement("message", new XElement("terminate")));
            }
            Send(stream, Reply(request, new XElement("stopped", new XElement("id", instance.Id))));
        }
    }

    private void HandleGameServer(NetworkStream stream, XElement message) {
        string type = (string) message?.Element("type");
        string id = (string) message?.Element("id");
        if (type == "register") {
            gameServers[id] = stream;
            Send(stream, new XElement("message", new XElement("registered", id)));
        } else if (type == "stopping" && instances.RemoveAll(i => i.Id == id) > 0) {
            gameServers.Remove(id);
            Push(new XElement("reply", new XElement("stopped", new XElement("id", id))));
        }
    }
}
