/*
 * Starts the host and a joined player as two separate processes through Player, types commands
 * into each, and waits with Expect until a given text appears in that process's output, which
 * Expect returns. Each test builds a fresh pair on its own free port and disposes both at the end,
 * so no state carries between tests.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace CoinOfDeath.Tests;

/// Hote et joueur rejoint dans deux processus, comme deux terminaux.
public class ProcessTests
{
    static (Player alice, Player bob) Pair()
    {
        // Bob joins only after Alice reports hosting. The pair is returned only once Bob's
        // handlers are registered, so messages sent right away are received.
        int port = Player.FreePort();
        var alice = new Player($"host Alice --port {port}");
        alice.Expect("[net] hote sur");
        var bob = new Player($"join Bob --port {port}");
        bob.Expect("Handlers reseau enregistres.");
        return (alice, bob);
    }

    [Fact]
    public void Terminal_Coin_IsRefusedToAJoinedPlayer_AndSpawnsOnItsSide()
    {
        var (alice, bob) = Pair();
        using (alice)
        using (bob)
        {
            bob.Type("terminal coin");
            // The command is host-only: Bob is refused, while the coin Alice gets is spawned over
            // the network and appears in Bob's process at its position.
            bob.Expect("Impossible : seul l'hote peut utiliser cette commande.");
            alice.Type("terminal coin");
            alice.Expect("[objet] Alice tient Piece du Destin");
            bob.Expect("[net] CoinOfDeathItem(Clone) apparait en (0.00, 1.60, 0.30)");
        }
    }

    [Fact]
    public void Call_ReachesTheHost_FromAJoinedPlayer_AndFromTheHostItself()
    {
        var (alice, bob) = Pair();
        using (alice)
        using (bob)
        {
            alice.Type("terminal coin");
            alice.Expect("tient Piece du Destin");
            alice.Challenge("Bob");
            bob.Expect("[ecran] Le Destin t'a designe ! | Alice te defie !");
            bob.Type("click FACE");
            alice.Expect("Bob avait choisi FACE");
            alice.Expect("[ecran] (vide)");

            // The host can challenge herself; the prompt then opens in her own process.
            alice.Challenge("Alice");
            alice.Expect("[ecran] Le Destin t'a designe ! | Alice te defie !");
            alice.Type("click PILE");
            alice.Expect("[ecran] Alice lance la piece...");
            alice.Expect("Alice avait choisi PILE");
        }
    }

    [Fact]
    public void Flip_PlaysInBothProcesses_AndTheTargetDiesOnlyOnAWrongCall()
    {
        var (alice, bob) = Pair();
        using (alice)
        using (bob)
        {
            alice.Type("terminal coin");
            alice.Expect("tient Piece du Destin");
            // Repeats challenges until a flip kills Bob, and fails once Bob's log shows 15 calls
            // without a death.
            for (bool dead = false; !dead;)
            {
                Assert.True(Regex.Matches(bob.Seen, "Bob avait choisi").Count < 15, "Bob n'est jamais mort");
                alice.Challenge("Bob");
                bob.Expect("Le Destin t'a designe !");
                bob.Type("click PILE");
                foreach (var p in new[] { alice, bob })
                {
                    string said = p.Expect("Bob avait choisi PILE");
                    Assert.Contains("[ecran] Alice lance la piece...", said);
                    Assert.Contains("[sound] Throw", said);
                    // Bob calls PILE, so a FACE result means he dies; each process must show the
                    // same ending.
                    dead = said.Contains("[ecran] FACE |");
                    Assert.Contains(dead ? "Bob meurt..." : "Bob est epargne.", p.Expect("[ecran] (vide)"));
                }
                // Bob's own process logs his death exactly in the round that killed him.
                Assert.Equal(dead, bob.Seen.Contains("[mort] Bob"));
            }
            alice.Expect("[mort] Bob");
            // Once dead, Bob is no longer offered as a target.
            alice.Type("use");
            Assert.DoesNotContain("Bob", alice.Expect("| Valider | Annuler"));
        }
    }
}
