using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace CoinOfDeath;

/// La piece tenue : le defi en cours (cote hote), de l'envoi de la question au tirage.
public class CoinBehavior : MonoBehaviour
{
    public static CoinBehavior Current;
    private ulong holderId, targetId;

    public void StartChallenge(ulong target)
    {
        Current = this;
        holderId = Players.Local.actualClientId;
        targetId = target;
        CoinNet.SendPrompt(targetId, holderId);
    }

    /// Sur l'hote : tire le cote, envoie la scene a la cible et la joue ici, puis clot le defi.
    public void OnChoice(int choice)
    {
        int side = Random.Range(0, 2);
        CoinNet.SendCinematic(targetId, holderId, side, choice);
        CoinCinematic.Instance.Play(holderId, targetId, side, choice);
        Current = null;
    }
}

/// Clic gauche avec la piece en main : l'hote choisit sa cible.
[HarmonyPatch(typeof(GrabbableObject), "ItemActivate")]
public class CoinActivatePatch
{
    private static void Postfix(GrabbableObject __instance)
    {
        var coin = __instance.GetComponent<CoinBehavior>();
        if (coin && NetworkManager.Singleton.IsServer) CoinUI.Instance.OpenSelect(coin);
    }
}
