// Example host: plays the engine's part with the engine stand-in (stubs/UnityEngine) and runs the
// library as a game script would.
//   dotnet run --project example        client mode: each line on standard input is one
//                                       InstanceManager call by its name and words
//   Example server [ARG...]             game-server mode, as a node launches it
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine;
using uZone;

public static class Program {
    public static void Main(string[] args) {
        // Set before the component is added: the engine calls Awake from AddComponent, and Awake
        // picks the mode from this flag.
        ExampleScript.serverMode = args.Length > 0 && args[0] == "server";
        new GameObject("Example").AddComponent<ExampleScript>();
        // About 50 frames a second until Application.Quit(), then the quit.
        while (Application.RunFrame()) {
            Thread.Sleep(20);
        }
    }
}

public class ExampleScript : MonoBehaviour {
    internal static bool serverMode;

    // Lines read from standard input, run at the next frame.
    private readonly ConcurrentQueue<string> lines = new ConcurrentQueue<string>();

    protected void Awake() {
        if (serverMode) {
            InstanceManager.Server.Initialise();
            InstanceManager.Server.AddListener(gameObject);
            Console.WriteLine($"instanceId: {InstanceManager.Server.instanceId}, gameServerPort: {InstanceManager.Server.gameServerPort}, "
                + $"cmdArgs: {string.Join(" ", InstanceManager.Server.cmdArgs)}");
            // Returns before the reader thread starts, so in server mode nothing here takes lines
            // from standard input.
            return;
        }
        InstanceManager.Initialise();
        InstanceManager.AddListener(gameObject);
        // Console.ReadLine blocks, so it runs off the frame thread and the queue hands each line
        // across. A background thread does not keep the process alive once Main returns.
        new Thread(() => {
            string line;
            while ((line = Console.ReadLine()) != null) {
                lines.Enqueue(line);
            }
            // End of input becomes a quit, so piped input ends the frame loop instead of leaving
            // it running with nothing more to read.
            lines.Enqueue("quit");
        }) { IsBackground = true }.Start();
    }

    protected void LateUpdate() {
        // Drains every queued line in one frame. The try sits inside the loop, so a failing line
        // is printed and the lines after it still run.
        while (lines.TryDequeue(out string line)) {
            try {
                // Empty entries are dropped, so runs of spaces do not shift the words, and a blank
                // line gives no words at all.
                Run(line.Split(' ', StringSplitOptions.RemoveEmptyEntries));
            } catch (Exception e) {
                Console.WriteLine(e.GetType().Name + ": " + e.Message);
            }
        }
    }

    private void Run(string[] words) {
        if (words.Length == 0) {
            return;
        }
        // Missing words become null and are passed on as null. For example, "Connect host" with no
        // port makes int.Parse(null) throw ArgumentNullException, which LateUpdate prints.
        string first = words.Length > 1 ? words[1] : null;
        string second = words.Length > 2 ? words[2] : null;
        switch (words[0]) {
            case "Connect":
                if (words.Length > 3) {
                    InstanceManager.Connect(first, int.Parse(second), words[3]);
                } else {
                    InstanceManager.Connect(first, int.Parse(second));
                }
                break;
            case "Status":
                Console.WriteLine($"isConnected: {InstanceManager.isConnected}, isListening: {InstanceManager.isListening}");
                break;
            case "Disconnect":
                InstanceManager.Disconnect();
                break;
            case "ListInstanceTypes":
                InstanceManager.ListInstanceTypes();
                break;
            case "ListAvailableNodes":
                if (first == null) {
                    InstanceManager.ListAvailableNodes();
                } else {
                    InstanceManager.ListAvailableNodes(first);
                }
                break;
            case "ListAllInstances":
                InstanceManager.ListAllInstances();
                break;
            case "ListInstances":
                InstanceManager.ListInstances(first);
                break;
            case "ListNodeInstances":
                if (second == null) {
                    InstanceManager.ListNodeInstances(first);
                } else {
                    InstanceManager.ListNodeInstances(first, second);
                }
                break;
            case "StartGameInstance":
                // A node of "-" means none, so arguments can follow without naming a node. For
                // example, "StartGameInstance pong - -a 1" starts pong with the arguments "-a" and
                // "1".
                string node = second == "-" ? null : second;
                List<string> args = words.Skip(3).ToList();
                int requestId = node == null
                    ? (args.Count == 0 ? InstanceManager.StartGameInstance(first) : InstanceManager.StartGameInstance(first, args))
                    : (args.Count == 0 ? InstanceManager.StartGameInstance(first, node) : InstanceManager.StartGameInstance(first, node, args));
                Console.WriteLine("Request ID: " + requestId);
                break;
            case "StopInstance":
                InstanceManager.StopInstance(first);
                break;
            case "StopNodeInstances":
                InstanceManager.StopNodeInstances(first);
                break;
            case "StopGameTypeInstances":
                if (second == null) {
                    InstanceManager.StopGameTypeInstances(first);
                } else {
                    InstanceManager.StopGameTypeInstances(first, second);
                }
                break;
            case "StopAllInstances":
                InstanceManager.StopAllInstances();
                break;
            case "SetCallback":
                // Enum.Parse throws ArgumentException on a name that is not an EventCode. The
                // lambda captures code, so each callback prints which event fired.
                EventCode code = Enum.Parse<EventCode>(first);
                InstanceManager.SetCallback(code, data => Print(data, "Callback " + code));
                break;
            case "DeleteCallback":
                InstanceManager.DeleteCallback(Enum.Parse<EventCode>(first));
                break;
            case "ResetCallbacks":
                InstanceManager.ResetCallbacks();
                break;
            case "AddListener":
                InstanceManager.AddListener(gameObject);
                break;
            case "RemoveListener":
                Console.WriteLine("Removed: " + InstanceManager.RemoveListener(gameObject));
                break;
            case "ClearListeners":
                InstanceManager.ClearListeners();
                break;
            case "ResetGlobalState":
                InstanceManager.Debug.ResetGlobalState();
                break;
            case "quit":
                Application.Quit();
                break;
            default:
                Console.WriteLine("Unknown command: " + words[0]);
                break;
        }
    }

    // Prints what a message or callback received; a list one item a line.
    private static void Print(object data, [CallerMemberName] string name = "") {
        if (data is IList list) {
            Console.WriteLine($"{name} ({list.Count}):");
            foreach (object item in list) {
                Console.WriteLine(item);
            }
        } else {
            Console.WriteLine($"{name}: {data}");
        }
    }

    // The messages the library sends to listening GameObjects.
    private void uZone_OnConnected(object data) => Print(data);
    private void uZone_OnDisconnected(object data) => Print(data);
    private void uZone_OnNodeConnected(object data) => Print(data);
    private void uZone_OnNodeDisconnected(object data) => Print(data);
    private void uZone_OnNodeListReceived(object data) => Print(data);
    private void uZone_OnInstanceListReceived(object data) => Print(data);
    private void uZone_OnInstanceTypeListReceived(object data) => Print(data);
    private void uZone_OnInstanceStarted(object data) => Print(data);
    private void uZone_OnInstanceStopped(object data) => Print(data);
    private void uZone_OnError(object data) => Print(data);
    private void uZone_OnTerminate(object data) => Print(data);
}
