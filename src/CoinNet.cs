/*
 * Carries the coin duel's three named custom messages over Netcode. A prompt takes the holder's id
 * to the challenged client. That client's Pile or Face choice returns to the server as an int. A
 * cinematic message gives another client the holder id, side and choice to play. The handlers are
 * re-registered each time a player object connects, and a send aimed at the local client never
 * goes through the network.
 */
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace CoinOfDeath;

/// <summary>
/// Les 3 messages du mini-jeu. Quand le destinataire est le joueur local, le message
/// est traite directement en local.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(PlayerControllerB), "ConnectClientToPlayerObject")]
public class RegisterHandlersPatch
{
    private static void Postfix() => CoinNet.RegisterHandlers();
}

public static class CoinNet
{
    private const string PromptMsg = "COD_Prompt";
    private const string ChoiceMsg = "COD_Choice";
    private const string CinematicMsg = "COD_Cinematic";

    public static void RegisterHandlers()
    {
        var cm = NetworkManager.Singleton.CustomMessagingManager;
        // Unregistering first leaves exactly one handler per name after repeated connections.
        cm.UnregisterNamedMessageHandler(PromptMsg);
        cm.UnregisterNamedMessageHandler(ChoiceMsg);
        cm.UnregisterNamedMessageHandler(CinematicMsg);
        cm.RegisterNamedMessageHandler(PromptMsg, OnPrompt);
        cm.RegisterNamedMessageHandler(ChoiceMsg, OnChoice);
        cm.RegisterNamedMessageHandler(CinematicMsg, OnCinematic);
        CoinPlugin.mls.LogInfo("Handlers reseau enregistres.");
    }

    public static void SendPrompt(ulong targetId, ulong holderId)
    {
        // When the target is the local client, the choice window opens directly instead of a
        // message being sent.
        if (targetId == NetworkManager.Singleton.LocalClientId)
        {
            CoinUI.Instance.OpenChoose(holderId);
            return;
        }
        using var w = new FastBufferWriter(2 * sizeof(ulong), Allocator.Temp);
        w.WriteValueSafe(holderId);
        NetworkManager.Singleton.CustomMessagingManager.SendNamedMessage(PromptMsg, targetId, w);
    }

    public static void SendChoice(int choice)
    {
        // On the server, the choice goes straight to the active coin. A client sends it to client
        // id 0, which Netcode uses for the server. 0 means Pile and 1 means Face.
        if (NetworkManager.Singleton.IsServer)
        {
            if (CoinBehavior.Current != null) CoinBehavior.Current.OnChoice(choice);
            return;
        }
        using var w = new FastBufferWriter(sizeof(int), Allocator.Temp);
        w.WriteValueSafe(choice);
        NetworkManager.Singleton.CustomMessagingManager.SendNamedMessage(ChoiceMsg, 0UL, w);
    }

    public static void SendCinematic(ulong targetId, ulong holderId, int side, int choice)
    {
        // For a local target nothing is sent, and this method plays nothing itself.
        if (targetId == NetworkManager.Singleton.LocalClientId) return;
        using var w = new FastBufferWriter(2 * sizeof(ulong) + 2 * sizeof(int), Allocator.Temp);
        w.WriteValueSafe(holderId);
        w.WriteValueSafe(side);
        w.WriteValueSafe(choice);
        NetworkManager.Singleton.CustomMessagingManager.SendNamedMessage(CinematicMsg, targetId, w);
    }

    private static void OnPrompt(ulong sender, FastBufferReader reader)
    {
        reader.ReadValueSafe(out ulong holderId);
        CoinUI.Instance.OpenChoose(holderId);
    }

    private static void OnChoice(ulong sender, FastBufferReader reader)
    {
        reader.ReadValueSafe(out int c);
        if (CoinBehavior.Current != null) CoinBehavior.Current.OnChoice(c);
    }

    private static void OnCinematic(ulong sender, FastBufferReader reader)
    {
        // The fields are read in the same order SendCinematic writes them: holder id, side, then
        // choice.
        reader.ReadValueSafe(out ulong holderId);
        reader.ReadValueSafe(out int side);
        reader.ReadValueSafe(out int choice);
        // une fenetre encore ouverte est fermee avant la scene.
        if (CoinUI.Instance.IsOpen) CoinUI.Instance.Close();
        CoinCinematic.Instance.Play(holderId, Players.Local.actualClientId, side, choice);
    }
}
