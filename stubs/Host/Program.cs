// The host's part: does what the game and BepInEx do around the plug-in, and no more. It builds the world, loads
// each [BepInPlugin] class of the plug-in assembly, calls the game's lifecycle in its order, then runs frames
// (30 a second of game time) and takes one typed line at a time: terminal <words>, use, click <text>, quit.
//   dotnet run --project stubs/Host -- host Alice | join Bob  [--port 7777] [--fast]
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace Host;

public static class World
{
    static Terminal terminal;
    static string shown = "";

    public static PlayerControllerB Local => GameNetworkManager.Instance.localPlayerController;

    public static void Start(bool host, string name, int port)
    {
        var net = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        foreach (var type in Assembly.Load("CoinOfDeath").GetTypes().Where(t => t.GetCustomAttribute<BepInPlugin>() != null))
            new GameObject(type.FullName).AddComponent(type);
        new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>().SendMessage("Start");
        if (host) net.StartHost(port);
        else net.StartClient(port, name);
        new GameObject("StartOfRound").AddComponent<StartOfRound>();
        terminal = new GameObject("Terminal").AddComponent<Terminal>();
        var local = StartOfRound.Instance.allPlayerScripts[net.LocalClientId];
        local.isPlayerControlled = true;
        local.playerUsername = name;
        local.ConnectClientToPlayerObject();
    }

    /// Une ligne tapee par le joueur ; false pour quitter.
    public static bool Command(string line)
    {
        var words = line.Trim().Split(' ', 2);
        string rest = words.Length > 1 ? words[1] : "";
        switch (words[0])
        {
            case "terminal":
                Local.inTerminalMenu = true;
                terminal.Submit(rest);
                Local.inTerminalMenu = false;
                break;
            case "use":
                if (Local.currentlyHeldObjectServer) Local.currentlyHeldObjectServer.ItemActivate(true);
                else Console.WriteLine("(rien en main)");
                break;
            case "click":
                GUI.click = rest;
                break;
            case "quit":
                return false;
            default:
                Console.WriteLine("commandes : terminal <mots>, use, click <debut du texte d'un bouton>, quit");
                break;
        }
        return true;
    }

    /// Une image, puis les textes a l'ecran quand ils changent.
    public static void Frame()
    {
        Engine.Frame();
        string now = string.Join(" | ", GUI.texts).Replace('\n', ' ');
        if (now != shown) Console.WriteLine("[ecran] " + (now.Length > 0 ? now : "(vide)"));
        shown = now;
    }

    static void Main(string[] args)
    {
        int port = args.SkipWhile(a => a != "--port").Skip(1).Select(int.Parse).FirstOrDefault(7777);
        bool fast = args.Contains("--fast");
        if (args.Length < 2 || args[0] != "host" && args[0] != "join")
        {
            Console.WriteLine("usage : host <nom> | join <nom> [--port N] [--fast]");
            return;
        }
        Start(args[0] == "host", args[1], port);

        var lines = new ConcurrentQueue<string>();
        new Thread(() =>
        {
            for (string l; (l = Console.ReadLine()) != null;) lines.Enqueue(l);
            lines.Enqueue("quit");
        }) { IsBackground = true }.Start();
        var clock = Stopwatch.StartNew();
        while (!lines.TryDequeue(out var line) || Command(line))
        {
            Frame();
            int wait = fast ? 1 : (int)(Time.time * 1000f - clock.ElapsedMilliseconds);
            if (wait > 0) Thread.Sleep(wait);
        }
    }
}
