/*
 * Runs the plugin inside the test process as the lone host Alice and drives it through Here.Run,
 * which takes a command such as "terminal coin", "use" or "click <label>" and returns the text
 * printed meanwhile; Here.All holds the whole log. All tests share one game state: the same local
 * player, spawned items, config entry and camera. Tests that change that state (killing the host,
 * swapping materials, adding a skin) put it back at their end, inside a finally block where an
 * assert could stop them early.
 */
using System;
using System.IO;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using Host;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace CoinOfDeath.Tests;

/// Le plug-in charge dans ce processus par la partie hote, avec l'hote Alice seul.
public class PluginTests
{
    /// <summary>
    /// Alice's own player controller, the local player every test inspects.
    /// </summary>
    static PlayerControllerB Me => World.Local;

    [Fact]
    public void Load_WritesTheSetting_AndAppliesThePatches()
    {
        Here.Run();
        string cfg = File.ReadAllText(Path.Combine(Here.Dir, "BepInEx", "config", "Votrepseudo.CoinOfDeath.cfg"));
        Assert.Contains("[Casque]", cfg);
        Assert.Contains("MateriauxACacher = helm,visor,casque", cfg);
        Assert.Contains("[Info :Coin Of Death] Coin Of Death 3.0 charge !", Here.All);
        // Sorting by name makes this demand exactly these five patched methods: one more or one
        // fewer fails the check.
        Assert.Equal(new[] { "GameNetworkManager.Start", "GrabbableObject.ItemActivate", "PlayerControllerB.ConnectClientToPlayerObject",
                "StartOfRound.Awake", "Terminal.ParsePlayerSentence" },
            Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).OrderBy(n => n));
    }

    [Fact]
    public void Item_IsBuiltOnce_AndListedOnce_WithTheKeyFieldsThenItsOwn()
    {
        var prefab = CoinItem.Prefab;
        // Running the patched Start a second time must reuse the prefab built the first time and
        // must not list the coin again.
        GameNetworkManager.Instance.SendMessage("Start");
        Assert.Same(prefab, CoinItem.Prefab);

        var items = StartOfRound.Instance.allItemsList.itemsList;
        var coin = Assert.Single(items, i => i.itemName == "Piece du Destin");
        // The coin shares the Key item's grab sound by reference, not a copy of it.
        Assert.Same(items.Single(i => i.itemName == "Key").grabSFX, coin.grabSFX);
        Assert.Same(prefab, coin.spawnPrefab);
        // The tooltip list must hold exactly this one entry. The icon check that follows maps icon
        // row 74 (74/128 ≈ 0.578) through (v − 0.58) / 0.32 · 0.5 + 0.5 to PileTex v ≈ 0.497.
        Assert.Equal("Defier quelqu'un : [LMB]", Assert.Single(coin.toolTips));
        // le pixel (64, 74) de l'icone est lu sur la gravure du crane
        Assert.Equal(CoinModel.PileTex.GetPixelBilinear(0.5f, (74 / 128f - 0.58f) / 0.32f * 0.5f + 0.5f),
            coin.itemIcon.texture.GetPixelBilinear(64.5f / 128, 74.5f / 128));
    }

    [Fact]
    public void Connect_RegistersTheHandlers()
    {
        Assert.Contains("[Info :Coin Of Death] Handlers reseau enregistres.", Here.All);
        using var w = new FastBufferWriter(8, Allocator.Temp);
        w.WriteValueSafe(0UL);
        // The host's client id is 0 in Netcode, so the prompt goes to Alice herself; the ulong
        // fills the 8-byte buffer exactly.
        NetworkManager.Singleton.CustomMessagingManager.SendNamedMessage("COD_Prompt", 0, w);
        Assert.Contains("[ecran] Le Destin t'a designe ! | Alice te defie !", Here.Run(null, 2));
        // Answering the prompt must close the window.
        Here.Run("click PILE", 2);
        Assert.False(CoinUI.Instance.IsOpen);
    }

    [Fact]
    public void Terminal_Coin_GivesTheCoin_ThenTheTipWhenFull_AndOtherWordsGoToTheGame()
    {
        string said = Here.Run("terminal coin");
        Assert.Contains("La piece du destin rejoint votre inventaire", said);
        Assert.Contains("[objet] Alice tient Piece du Destin", said);
        // Fills the remaining null (empty) slots, with at most four more tries; if any slot is
        // still null, the next assert fails.
        for (int i = 0; i < 4 && Me.ItemSlots.Contains(null); i++) Here.Run("terminal coin");
        Assert.DoesNotContain(null, Me.ItemSlots);
        // Once every slot is full, the command shows a tip instead of giving a coin.
        Assert.Contains("[tip] Piece du Destin : Ramassage automatique impossible", Here.Run("terminal coin", 90));
        // A word the plugin does not handle must reach the game's own parser.
        Assert.Contains("[commande inconnue]", Here.Run("terminal bonjour"));
    }

    [Fact]
    public void Use_OpensTheTargetWindow_ValiderNeedsAPick_AnnulerCloses()
    {
        // A coin still held from an earlier test is reused, since the game state carries over.
        if (!Me.currentlyHeldObjectServer) Here.Run("terminal coin");
        Assert.Contains("[ecran] Choix de la cible - Pile ou Face | Selectionne un joueur : | Alice (toi) | Valider | Annuler",
            Here.Run("use", 2));
        // Opening the window locks the view.
        Assert.True(Me.disableLookInput);
        // Valider with no player picked leaves the window open.
        Here.Run("click Valider", 2);
        Assert.True(CoinUI.Instance.IsOpen);
        Assert.Contains("Alice (toi)  [SELECTIONNE]", Here.Run("click Alice", 2));
        Here.Run("click Annuler", 2);
        Assert.False(CoinUI.Instance.IsOpen);
        // Annuler gives look input back.
        Assert.False(Me.disableLookInput);
    }

    [Fact]
    public void Cinematic_TakesTheCameraInputsAndBody_AndGivesThemBack()
    {
        var round = StartOfRound.Instance;
        CoinCinematic.Instance.Play(0, 0, 1, 1);
        // One run is enough for the cinematic to take the camera, block input, show the body
        // (shadows On) and hide the arms.
        Here.Run();
        Assert.Same(round.spectateCamera, round.activeCamera);
        Assert.True(Me.disableLookInput && Me.disableMoveInput);
        Assert.Equal(ShadowCastingMode.On, Me.thisPlayerModel.shadowCastingMode);
        Assert.False(Me.thisPlayerModelArms.enabled);

        // With these arguments the flip and Alice's call both come out FACE, so she lives. Camera,
        // input, the ShadowsOnly body and the arms are all back as before.
        string said = Here.Run(null, 600);
        Assert.Contains("[ecran] FACE | Alice avait choisi FACE <color=#6aff6a>Alice est epargne.</color>", said);
        Assert.Same(Me.gameplayCamera, round.activeCamera);
        Assert.False(Me.disableLookInput || Me.disableMoveInput || Me.isPlayerDead);
        Assert.Equal(ShadowCastingMode.ShadowsOnly, Me.thisPlayerModel.shadowCastingMode);
        Assert.True(Me.thisPlayerModelArms.enabled);

        // mort pendant que la cible choisit, l'hote voit la scene et reste sur la camera de spectateur
        var other = round.allPlayerScripts[1];
        // Marks a second player as controlled before killing the host, so a living player other
        // than her is present for the scene.
        other.isPlayerControlled = true;
        Me.KillPlayer(default, true, CauseOfDeath.Unknown, 0, default, false);
        try
        {
            CoinCinematic.Instance.Play(0, 1, 1, 1);
            Here.Run(null, 600);
            Assert.Same(round.spectateCamera, round.activeCamera);
        }
        finally
        {
            // Revives the host and puts the gameplay camera back even if an assert failed, since
            // later tests expect a living host.
            other.isPlayerControlled = Me.isPlayerDead = false;
            round.SwitchCamera(Me.gameplayCamera);
        }
    }

    [Fact]
    public void Cinematic_SwapsTheMaterialsNamedInTheSetting_AndPutsThemBack()
    {
        // Binding the same section and key returns the plugin's existing entry, so setting its
        // Value changes the live setting; the empty default is not applied.
        var setting = UnityEngine.Object.FindObjectsOfType<CoinPlugin>().Single().Config.Bind("Casque", "MateriauxACacher", "", "");
        var suit = new Material(null) { name = "Suit" };
        var visor = new Material(null) { name = "VisorGlass" };
        Me.thisPlayerModel.sharedMaterials = new[] { suit, visor };
        // With the default list, VisorGlass matches and is replaced by the invisible material
        // while Suit stays; with an empty list, nothing is swapped.
        foreach (var (value, hidden) in new[] { ("helm,visor,casque", "CoinOfDeath_Invisible"), ("", "VisorGlass") })
        {
            setting.Value = value;
            CoinCinematic.Instance.Play(0, 0, 0, 0);
            Here.Run();
            Assert.Equal(new[] { "Suit", hidden }, Me.thisPlayerModel.sharedMaterials.Select(m => m.name));
            Here.Run(null, 600);
            // After the cinematic, the original two material instances are back in their order.
            Assert.Equal(new[] { suit, visor }, Me.thisPlayerModel.sharedMaterials);
        }
        // Restores the default so later tests see it.
        setting.Value = "helm,visor,casque";
    }

    /// <summary>
    /// Component the cinematic is expected to find on the player; its replacementModel points at
    /// the skin to show instead of the body.
    /// </summary>
    public class SkinReplacement : MonoBehaviour
    {
        public GameObject replacementModel;
    }

    [Fact]
    public void Cinematic_ShowsAReplacementSkin_InsteadOfTheBody_WithoutItsHelmet()
    {
        var skin = new GameObject("Skin");
        skin.transform.SetParent(Me.transform, false);
        var body = Part("Body", skin);
        var helmet = Part("Helmet", skin);
        // The skin starts inactive, so the test can see the cinematic switch it on.
        skin.SetActive(false);
        var replacement = Me.gameObject.AddComponent<SkinReplacement>();
        replacement.replacementModel = skin;

        CoinCinematic.Instance.Play(0, 0, 0, 0);
        Here.Run();
        // During the cinematic the skin shows with its body but not its helmet, and the player's
        // own model is hidden.
        Assert.True(skin.activeSelf && body.enabled);
        Assert.False(helmet.enabled || Me.thisPlayerModel.enabled);

        Here.Run(null, 600);
        // Afterwards the skin is inactive again, and the helmet and the player model are enabled
        // again.
        Assert.False(skin.activeSelf);
        Assert.True(helmet.enabled && Me.thisPlayerModel.enabled);
        // Removed so that later cinematics find no replacement skin.
        UnityEngine.Object.Destroy(replacement);
        UnityEngine.Object.Destroy(skin);

        static SkinnedMeshRenderer Part(string name, GameObject parent)
        {
            var g = new GameObject(name);
            g.transform.SetParent(parent.transform, false);
            return g.AddComponent<SkinnedMeshRenderer>();
        }
    }
}
