/*
 * Adds a "coin" terminal command that works only on the host. The Harmony prefix reads the text
 * just typed and, for that one word, replaces the game's parsing with its own reply node. On the
 * host it also starts a coroutine on the persistent CoinCinematic object. The coroutine waits
 * until the player leaves the terminal and spawns a networked coin in front of the camera. It then
 * calls the player's private grab routine, and if the coin is not in an inventory slot two seconds
 * later, it shows a tip.
 */
using System.Collections;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace CoinOfDeath;

/// "coin" au terminal : fait apparaitre la piece et la ramasse d'office (BeginGrabObject).
[HarmonyPatch(typeof(Terminal), "ParsePlayerSentence")]
public class TerminalCoinCommandPatch
{
    static bool Prefix(Terminal __instance, ref TerminalNode __result)
    {
        // textAdded counts the characters typed since the prompt, so the substring holds only the
        // player's input; after lowercasing and trimming, " Coin " also matches.
        string text = __instance.screenText.text.Substring(
            __instance.screenText.text.Length - __instance.textAdded).ToLower().Trim();
        // Any other input returns true, so the game parses it as usual.
        if (text != "coin") return true;

        bool ok = Unity.Netcode.NetworkManager.Singleton.IsServer
            && Players.Local != null && CoinItem.Prefab != null;
        if (ok) CoinCinematic.Instance.StartCoroutine(GiveCoin(Players.Local));
        __result = ScriptableObject.CreateInstance<TerminalNode>();
        __result.displayText = ok
            ? "La piece du destin rejoint votre inventaire (au sol s'il est plein).\n\n"
            : "Impossible : seul l'hote peut utiliser cette commande.\n\n";
        __result.clearPreviousText = true;
        // Returning false skips the original method, and the node built here is shown instead.
        return false;
    }

    /// Apres la fermeture du terminal, la piece apparait devant le joueur puis est ramassee.
    private static IEnumerator GiveCoin(PlayerControllerB lp)
    {
        while (lp.inTerminalMenu) yield return null;
        var cam = lp.gameplayCamera.transform;
        // The coin spawns 0.3 units ahead of the camera under propsContainer, and destroyWithScene
        // is false.
        var go = Object.Instantiate(CoinItem.Prefab,
            cam.position + cam.forward * 0.3f, Quaternion.identity, StartOfRound.Instance.propsContainer);
        go.GetComponent<Unity.Netcode.NetworkObject>().Spawn(destroyWithScene: false);
        yield return null;
        Physics.SyncTransforms();            // le TP se fait via le Transform Unity : il doit etre pris en compte
        var grab = AccessTools.Method(typeof(PlayerControllerB), "BeginGrabObject");
        if (grab == null)
            CoinPlugin.mls.LogWarning("BeginGrabObject introuvable : la piece reste devant le joueur.");
        else
            try { grab.Invoke(lp, null); }
            catch (System.Exception e) { CoinPlugin.mls.LogError("Ramassage automatique : " + e); }
        yield return new WaitForSeconds(2f);
        // If the coin is in no inventory slot, the grab failed and the coin stays where it
        // spawned.
        if (System.Array.IndexOf(lp.ItemSlots, go.GetComponent<GrabbableObject>()) < 0)
            HUDManager.Instance.DisplayTip("Piece du Destin",
                "Ramassage automatique impossible (inventaire plein ?) : la piece est devant toi.",
                isWarning: false, useSave: false, prefsKey: "LC_Tip1");
    }
}
