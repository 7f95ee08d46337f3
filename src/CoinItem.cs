/*
 * Builds the coin item once at runtime and keeps it registered. The item is a hidden prefab that
 * holds a trigger box, an audio source, the coin model, a network object and a grabbable prop,
 * plus one Item data asset that the prefab and the game's item list share. A postfix on
 * GameNetworkManager.Start builds the prefab and adds it to the network prefab list. A postfix on
 * StartOfRound.Awake copies a key item's settings into the data through Finish, then appends the
 * data to the list. Configure runs after every overwrite, so the coin's own name, weight, icon and
 * offsets always end up on top.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CoinOfDeath;

/// Enregistrement et donnees de l'item : prefab invisible, "Grabbable" coche, poids modifie.
public static class CoinItem
{
    public static GameObject Prefab;
    public static Item Data;
    private static Sprite icon;
    private static bool finished;

    public static void Build()
    {
        var holder = new GameObject("CoinOfDeath_Prefabs");
        // The holder is inactive, so the prefab's components stay dormant; an instance made from
        // the child is active, because the child itself is active.
        holder.SetActive(false);
        holder.hideFlags = HideFlags.HideAndDontSave;
        Object.DontDestroyOnLoad(holder);

        var go = new GameObject("CoinOfDeathItem");
        go.transform.SetParent(holder.transform, false);
        go.tag = "PhysicsProp";
        go.layer = LayerMask.NameToLayer("Props");

        var box = go.AddComponent<BoxCollider>();
        box.size = new Vector3(0.24f, 0.12f, 0.24f);
        box.isTrigger = true;

        go.AddComponent<AudioSource>();
        var model = CoinModel.Create();
        model.SetParent(go.transform, false);

        Data = ScriptableObject.CreateInstance<Item>();
        Prefab = go;
        // Configure stores Prefab as spawnPrefab, so Prefab must be assigned before this call.
        Configure();

        // GlobalObjectIdHash fixe, derive d'un nom constant : identique sur tous les clients.
        var net = go.AddComponent<Unity.Netcode.NetworkObject>();
        net.AutoObjectParentSync = false;
        // This is 32-bit FNV-1a over a fixed string: start from the offset basis, then xor each
        // char and multiply by the prime, wrapping in uint arithmetic. Every client computes the
        // same value.
        uint hash = 2166136261u;
        foreach (char c in "CoinOfDeath.Item")
            hash = (hash ^ c) * 16777619u;
        typeof(Unity.Netcode.NetworkObject).GetField("GlobalObjectIdHash",
            BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance)
            .SetValue(net, hash);

        var grab = go.AddComponent<PhysicsProp>();
        grab.itemProperties = Data;
        grab.grabbable = true;
        grab.mainObjectRenderer = model.GetComponentInChildren<MeshRenderer>();
        go.AddComponent<CoinBehavior>();
    }

    /// Une seule fois : copie les champs d'un item du jeu servant de modele, puis reapplique les notres.
    public static void Finish(Item template)
    {
        // finished is set only once a template exists, so when no key item is found the next Awake
        // can try again.
        if (finished || Data == null || template == null) return;
        finished = true;
        // The JSON round trip copies every serialized field of the template over the coin's data,
        // including its name, weight and icon, so Configure must run afterwards.
        JsonUtility.FromJsonOverwrite(JsonUtility.ToJson(template), Data);
        Configure();
    }

    private static void Configure()
    {
        Data.itemName = "Piece du Destin";
        Data.spawnPrefab = Prefab;
        Data.canBeGrabbedBeforeGameStart = true;
        Data.weight = 1f;
        Data.itemSpawnsOnGround = true;
        Data.toolTips = new[] { "Defier quelqu'un : [LMB]" };
        // The icon is drawn on the first Configure and reused on every later call.
        Data.itemIcon = icon ??= MakeIcon();
        // This partial JSON overwrites only these four fields, which sets to zero any offsets the
        // template brought in.
        JsonUtility.FromJsonOverwrite("{\"verticalOffset\":0.02," +
            "\"restingRotation\":{\"x\":0,\"y\":0,\"z\":0}," +
            "\"rotationOffset\":{\"x\":0,\"y\":0,\"z\":0}," +
            "\"positionOffset\":{\"x\":0,\"y\":0,\"z\":0}}", Data);
    }

    /// Apercu d'inventaire de la piece.
    private static Sprite MakeIcon()
    {
        var px = new Color[128 * 128];
        var edge = CoinModel.Gold * 0.55f;
        edge.a = 1f;
        for (int y = 0; y < 128; y++)
            for (int x = 0; x < 128; x++)
            {
                // u spans about ±1.19 across the icon. For the centre pixel x = 64, y = 64: u = 0
                // and top = (0.5 - 0.58) / 0.32 = -0.25, so the pixel lies inside the upper
                // ellipse and samples the skull texture at (0.5, 0.375).
                float u = (x / 128f - 0.5f) / 0.42f;
                float au = Mathf.Abs(u);
                float top = (y / 128f - 0.58f) / 0.32f;
                float bot = (y / 128f - 0.46f) / 0.32f;
                // Pixels outside both ellipses and the band between them keep the default Color,
                // which is transparent black.
                if (u * u + top * top < 1f)
                    px[y * 128 + x] = CoinModel.PileTex.GetPixelBilinear(u * 0.5f + 0.5f, top * 0.5f + 0.5f);
                else if (u * u + bot * bot < 1f || (au < 1f && y / 128f < 0.58f && y / 128f > 0.46f))
                    px[y * 128 + x] = edge;
            }
        var t = new Texture2D(128, 128);
        t.SetPixels(px);
        t.Apply();
        return Sprite.Create(t, new Rect(0, 0, 128, 128), new Vector2(0.5f, 0.5f));
    }
}

/// Enregistrement une seule fois (GameNetworkManager.Start peut tourner souvent).
[HarmonyPatch(typeof(GameNetworkManager), "Start")]
public class RegisterItemPatch
{
    private static void Postfix()
    {
        if (CoinItem.Prefab != null) return;
        CoinItem.Build();
        Unity.Netcode.NetworkManager.Singleton.AddNetworkPrefab(CoinItem.Prefab);
    }
}

[HarmonyPatch(typeof(StartOfRound), "Awake")]
public class AddToItemListPatch
{
    private static void Postfix(StartOfRound __instance)
    {
        var items = __instance.allItemsList.itemsList;
        if (CoinItem.Data == null) return;
        // The first item other than the coin whose lowercased name contains "key" serves as the
        // template; null makes Finish return at once.
        CoinItem.Finish(items.Find(i => i != CoinItem.Data && i.itemName.ToLower().Contains("key")));
        // Awake runs every time a StartOfRound is created, so this check stops the list from
        // getting duplicate entries.
        if (!items.Contains(CoinItem.Data))
            items.Add(CoinItem.Data);
    }
}
