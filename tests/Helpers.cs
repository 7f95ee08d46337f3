using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Host;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CoinOfDeath.Tests;

/// Le monde de l'hote Alice dans ce processus, charge une fois comme le fait la partie hote.
static class Here
{
    static readonly StringWriter output = new StringWriter();
    static int read;
    public static readonly string Dir = Directory.CreateTempSubdirectory("coin").FullName;

    static Here()
    {
        Directory.SetCurrentDirectory(Dir);
        Console.SetOut(TextWriter.Synchronized(output));
        World.Start(true, "Alice", Player.FreePort());
    }

    public static string All => output.ToString();

    /// Une ligne tapee, puis des images ; rend ce qui a ete imprime depuis l'appel precedent.
    public static string Run(string line = null, int frames = 60)
    {
        if (line != null) World.Command(line);
        for (int i = 0; i < frames; i++) World.Frame();
        string all = All, said = all.Substring(read);
        read = all.Length;
        return said;
    }
}

/// Un joueur dans son propre processus (stubs/Host en --fast), lu au fil de ce qu'il imprime.
sealed class Player : IDisposable
{
    readonly Process process;
    readonly StringBuilder seen = new StringBuilder();
    int cursor;

    public Player(string args)
    {
        var start = new ProcessStartInfo("dotnet", $"\"{typeof(World).Assembly.Location}\" {args} --fast")
        {
            WorkingDirectory = Directory.CreateTempSubdirectory("coin").FullName,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        process = Process.Start(start);
        process.OutputDataReceived += (_, e) => { lock (seen) seen.AppendLine(e.Data); };
        process.BeginOutputReadLine();
    }

    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public string Seen { get { lock (seen) return seen.ToString(); } }

    public void Type(string line) => process.StandardInput.WriteLine(line);

    /// Attend le texte apres ce qui a deja ete lu, et rend ce qui a ete imprime jusqu'a lui.
    public string Expect(string text)
    {
        for (var clock = Stopwatch.StartNew(); clock.Elapsed.TotalSeconds < 30; Thread.Sleep(10))
        {
            string all = Seen;
            int i = all.IndexOf(text, cursor, StringComparison.Ordinal);
            if (i < 0) continue;
            string said = all.Substring(cursor, i + text.Length - cursor);
            cursor = i + text.Length;
            return said;
        }
        throw new Xunit.Sdk.XunitException($"attendu : {text}\nlu :\n{Seen}");
    }

    /// Le porteur de la piece defie une cible par la fenetre de choix.
    public void Challenge(string target)
    {
        Type("use");
        Expect("| Valider | Annuler");
        Type("click " + target);
        Expect("[SELECTIONNE]");
        Type("click Valider");
    }

    public void Dispose() => process.Kill();
}
