/*
 * Entry point of the plugin. On load it keeps the logger for the other classes, binds the
 * HideMaterials setting, and applies every Harmony patch in the assembly. It also creates a hidden
 * object that survives scene loads to host CoinUI and CoinCinematic. Players resolves the local
 * player and looks players up by client id.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace CoinOfDeath;

[BepInPlugin(PluginGuid, "Coin Of Death", "1.0.0")]
public class CoinPlugin : BaseUnityPlugin
{
    public const string PluginGuid = "Votrepseudo.CoinOfDeath";

    internal static ManualLogSource mls;
    internal static ConfigEntry<string> HideMaterials;

    private void Awake()
    {
        mls = Logger;
        HideMaterials = Config.Bind("Casque", "MateriauxACacher", "helm,visor,casque",
            "Parties de noms de materiaux (separees par des virgules) a rendre invisibles sur le skin " +
            "pendant la scene. Le casque fait souvent partie du meme maillage que le corps : repere le nom " +
            "de son materiau dans le log (lignes MATERIAU) et ajoute-le ici. Vide = rien n'est cache.");
        new Harmony(PluginGuid).PatchAll();

        // The host object is hidden and kept across scene loads, so the components added to it
        // live for the whole session.
        var go = new GameObject("CoinOfDeath_UI");
        go.hideFlags = HideFlags.HideAndDontSave;
        DontDestroyOnLoad(go);
        go.AddComponent<CoinUI>();
        go.AddComponent<CoinCinematic>();

        mls.LogInfo("Coin Of Death 3.0 charge !");
    }
}

/// Le joueur local, vu depuis le jeu.
public static class Players
{
    public static PlayerControllerB Local => GameNetworkManager.Instance.localPlayerController;

    /// <summary>
    /// Only player-controlled slots match, so an unused slot that still holds the id returns null.
    /// </summary>
    public static PlayerControllerB GetById(ulong id)
    {
        foreach (var p in StartOfRound.Instance.allPlayerScripts)
            if (p.isPlayerControlled && p.actualClientId == id) return p;
        return null;
    }
}
