// Stand-in for the game's own types (GameNetcodeStuff.PlayerControllerB, StartOfRound, GameNetworkManager, Terminal,
// TerminalNode, GrabbableObject, PhysicsProp, Item, AllItemsList, HUDManager, CauseOfDeath): four player slots built
// the same in every process, the roster and deaths sent to every process, the terminal, grabbing and tips. A method
// that a patch of the plug-in targets keeps its name and is never inlined, so that Harmony's patch is reached.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;

public enum CauseOfDeath { Unknown }

public class Item : ScriptableObject
{
    public string itemName;
    public GameObject spawnPrefab;
    public bool canBeGrabbedBeforeGameStart, itemSpawnsOnGround;
    public float weight = 1f, verticalOffset;
    public string[] toolTips;
    public Sprite itemIcon;
    public AudioClip grabSFX;
    public Vector3 restingRotation, rotationOffset, positionOffset;
}

public class AllItemsList : ScriptableObject
{
    public List<Item> itemsList = new List<Item>();
}

public class TerminalNode : ScriptableObject
{
    public string displayText;
    public bool clearPreviousText;
}

public class GrabbableObject : MonoBehaviour
{
    public Item itemProperties;
    public bool grabbable;
    public MeshRenderer mainObjectRenderer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void ItemActivate(bool used, bool buttonDown = true) { }
}

public class PhysicsProp : GrabbableObject { }

public class HUDManager
{
    public static HUDManager Instance { get; } = new HUDManager();

    /// <summary>
    /// This only prints and ignores isWarning, useSave and prefsKey, while the game shows the tip
    /// on the HUD and, with useSave, shows it only once per prefsKey.
    /// </summary>
    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1") =>
        Console.WriteLine($"[tip] {headerText} : {bodyText}");
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public PlayerControllerB localPlayerController;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start() => Instance = this;
}

public class Terminal : MonoBehaviour
{
    /// Le champ de saisie du terminal (un TMP_InputField dans le jeu).
    public class InputField
    {
        public string text = "";
    }

    public InputField screenText = new InputField();
    public int textAdded;

    /// Une ligne tapee puis Entree : le jeu l'analyse et affiche le noeud obtenu.
    public void Submit(string line)
    {
        screenText.text += line;
        textAdded = line.Length;
        Console.WriteLine(ParsePlayerSentence().displayText.TrimEnd());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    TerminalNode ParsePlayerSentence()
    {
        var node = ScriptableObject.CreateInstance<TerminalNode>();
        // Every line gives this one node here, while the game matches the typed words against its
        // terminal keywords to pick the node.
        node.displayText = "[commande inconnue]\n\n";
        return node;
    }
}

public class StartOfRound : MonoBehaviour
{
    public static StartOfRound Instance;
    public PlayerControllerB[] allPlayerScripts;
    public AllItemsList allItemsList;
    public Transform propsContainer;
    public Camera spectateCamera, activeCamera;
    public int collidersAndRoomMaskAndDefault;

    static CustomMessagingManager Messages => NetworkManager.Singleton.CustomMessagingManager;

    /// La manche : la liste des items (dont la cle), les quatre emplacements de joueur, la camera de spectateur.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        Instance = this;
        allItemsList = ScriptableObject.CreateInstance<AllItemsList>();
        var key = ScriptableObject.CreateInstance<Item>();
        key.itemName = "Key";
        key.grabSFX = AudioClip.Create("KeyGrab", 1, 1, 44100, false);
        allItemsList.itemsList.Add(key);
        propsContainer = new GameObject("PropsContainer").transform;
        spectateCamera = Part<Camera>("SpectateCamera", null);
        spectateCamera.enabled = false;
        allPlayerScripts = Enumerable.Range(0, 4).Select(Slot).ToArray();

        // Joining players are tracked through these named messages, whereas the game keeps its
        // players in step through its own RPCs.
        Messages.RegisterNamedMessageHandler("#join", (id, r) =>
        {
            r.ReadValueSafe(out string name);
            allPlayerScripts[id].isPlayerControlled = true;
            allPlayerScripts[id].playerUsername = name;
            SendRoster();
        });
        Messages.RegisterNamedMessageHandler("Dead", (id, r) =>
        {
            Console.WriteLine($"[mort] {allPlayerScripts[id].playerUsername}");
            allPlayerScripts[id].isPlayerDead = true;
            SendRoster();
        });
        Messages.RegisterNamedMessageHandler("Roster", (id, r) =>
        {
            foreach (var p in allPlayerScripts)
            {
                r.ReadValueSafe(out int controlled);
                r.ReadValueSafe(out int dead);
                r.ReadValueSafe(out p.playerUsername);
                if (dead == 1 && !p.isPlayerDead) Console.WriteLine($"[mort] {p.playerUsername}");
                p.isPlayerControlled = controlled == 1;
                p.isPlayerDead = dead == 1;
            }
        });
    }

    /// L'hote envoie a tous qui occupe chaque emplacement, et qui est mort.
    internal void SendRoster()
    {
        using var w = new FastBufferWriter(0, Allocator.Temp);
        foreach (var p in allPlayerScripts)
        {
            w.WriteValueSafe(p.isPlayerControlled ? 1 : 0);
            w.WriteValueSafe(p.isPlayerDead ? 1 : 0);
            w.WriteValueSafe(p.playerUsername ?? "");
        }
        foreach (ulong id in NetworkManager.Singleton.ConnectedClientsIds) Messages.SendNamedMessage("Roster", id, w);
    }

    static PlayerControllerB Slot(int i)
    {
        var p = Part<PlayerControllerB>("Player" + i, null);
        p.actualClientId = (ulong)i;
        p.transform.position = new Vector3(2f * i, 0f, 0f);
        var model = new GameObject("ScavengerModel").transform;
        model.SetParent(p.transform, false);
        model.gameObject.AddComponent<LODGroup>();
        p.thisPlayerModel = Part<SkinnedMeshRenderer>("LOD1", model);
        p.thisPlayerModelLOD1 = Part<SkinnedMeshRenderer>("LOD2", model);
        p.thisPlayerModelLOD2 = Part<SkinnedMeshRenderer>("LOD3", model);
        p.thisPlayerModelArms = Part<SkinnedMeshRenderer>("ScavengerModelArmsOnly", p.transform);
        p.thisPlayerModelArms.enabled = false;
        p.gameplayCamera = Part<Camera>("MainCamera", p.transform);
        p.gameplayCamera.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        p.gameplayCamera.enabled = false;
        p.serverItemHolder = new GameObject("ServerItemHolder").transform;
        p.serverItemHolder.SetParent(p.transform, false);
        p.serverItemHolder.localPosition = new Vector3(0.3f, 1.2f, 0.3f);
        return p;
    }

    static T Part<T>(string name, Transform parent) where T : Component
    {
        var g = new GameObject(name);
        g.transform.SetParent(parent, false);
        return g.AddComponent<T>();
    }

    public void SwitchCamera(Camera newCamera)
    {
        if (activeCamera) activeCamera.enabled = false;
        newCamera.enabled = true;
        activeCamera = newCamera;
    }
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : MonoBehaviour
    {
        public bool isPlayerControlled, isPlayerDead, disableLookInput, disableMoveInput, inTerminalMenu;
        public ulong actualClientId;
        public string playerUsername;
        public Camera gameplayCamera;
        public Transform serverItemHolder;
        public GrabbableObject currentlyHeldObjectServer;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public SkinnedMeshRenderer thisPlayerModel, thisPlayerModelLOD1, thisPlayerModelLOD2, thisPlayerModelArms;

        /// Le joueur local : vu en premiere personne (corps en ombre seule, bras visibles), sa camera active.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ConnectClientToPlayerObject()
        {
            GameNetworkManager.Instance.localPlayerController = this;
            foreach (var body in new[] { thisPlayerModel, thisPlayerModelLOD1, thisPlayerModelLOD2 })
                body.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
            thisPlayerModelArms.enabled = true;
            StartOfRound.Instance.SwitchCamera(gameplayCamera);
        }

        /// Prend l'objet libre le plus proche, a portee devant la camera, dans le premier emplacement vide.
        [MethodImpl(MethodImplOptions.NoInlining)]
        void BeginGrabObject()
        {
            int slot = Array.IndexOf(ItemSlots, null);
            var eye = gameplayCamera.transform;
            // The object is chosen among all grabbable objects by facing and distance, whereas the
            // game casts a ray from the player's camera.
            var item = FindObjectsOfType<GrabbableObject>()
                .Where(g => g.grabbable && !StartOfRound.Instance.allPlayerScripts.Any(p => p.ItemSlots.Contains(g))
                    && Vector3.Dot(g.transform.position - eye.position, eye.forward) > 0f
                    && Vector3.Distance(g.transform.position, eye.position) < 3f)
                .OrderBy(g => Vector3.Distance(g.transform.position, eye.position)).FirstOrDefault();
            if (slot < 0 || item == null) return;
            ItemSlots[slot] = currentlyHeldObjectServer = item;
            item.transform.SetParent(serverItemHolder, false);
            item.transform.localPosition = Vector3.zero;
            Console.WriteLine($"[objet] {playerUsername} tient {item.itemProperties.itemName} (emplacement {slot + 1})");
        }

        /// Marque le joueur mort, passe a la camera de spectateur et le fait savoir a tous les processus.
        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody, CauseOfDeath causeOfDeath, int deathAnimation, Vector3 positionOffset, bool fromServer)
        {
            // bodyVelocity, spawnBody, causeOfDeath, deathAnimation, positionOffset and fromServer
            // are ignored, so no body spawns and the death travels as a named message or roster
            // rather than through the game's own RPCs.
            isPlayerDead = true;
            StartOfRound.Instance.SwitchCamera(StartOfRound.Instance.spectateCamera);
            Console.WriteLine($"[mort] {playerUsername}");
            if (NetworkManager.Singleton.IsServer)
                StartOfRound.Instance.SendRoster();
            else
            {
                using var w = new FastBufferWriter(0, Allocator.Temp);
                NetworkManager.Singleton.CustomMessagingManager.SendNamedMessage("Dead", 0, w);
            }
        }
    }
}
