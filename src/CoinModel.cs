/*
 * Generates the coin's look entirely in code. Two 128×128 textures are engraved once and cached in
 * static fields. Create then stacks four collider-free cylinders under one transform, which
 * CoinItem parents under the item. The gold side carries the skull insert and the silver side the
 * face insert, and CoinItem's icon reuses the skull texture and Gold.
 */
using UnityEngine;

namespace CoinOfDeath;

/// <summary>
/// La piece : deux disques or/argent et deux inserts graves (crane, visage).
/// </summary>
public static class CoinModel
{
    public static Texture2D PileTex;   // le crane
    public static Texture2D FaceTex;   // le visage

    public static readonly Color Gold = new Color(1.0f, 0.78f, 0.10f);
    public static readonly Color Silver = new Color(0.80f, 0.85f, 0.95f);
    public static readonly Color Skin = new Color(0.90f, 0.70f, 0.55f);

    public static Transform Create()
    {
        // Each texture is built only once and then shared by every coin model.
        if (PileTex == null) PileTex = Engrave(Gold, true);
        if (FaceTex == null) FaceTex = Engrave(Silver, false);

        var model = new GameObject("CoinModel").transform;
        var disc = new Vector3(0.18f, 0.0075f, 0.18f);
        var ins = new Vector3(0.18f, 0.0003f, 0.18f);
        // A Unity cylinder is 2 units tall with radius 0.5. A y scale of 0.0075 gives discs 0.015
        // thick, centred at ±0.0075, which meet at 0. The inserts are 0.0006 thick, centred at
        // ±0.0153, so each spans 0.0150 to 0.0156 and sits just on a face. All parts are 0.18
        // across.
        Part(PrimitiveType.Cylinder, model, disc, Gold, Vector3.up * 0.0075f);
        Part(PrimitiveType.Cylinder, model, disc, Silver, Vector3.down * 0.0075f);
        Part(PrimitiveType.Cylinder, model, ins, Color.white, Vector3.up * 0.0153f, PileTex);
        Part(PrimitiveType.Cylinder, model, ins, Color.white, Vector3.down * 0.0153f, FaceTex);
        return model;
    }

    public static Transform Part(PrimitiveType type, Transform parent, Vector3 scale,
        Color color, Vector3 pos = default, Texture tex = null, float glow = 2f)
    {
        var g = GameObject.CreatePrimitive(type);
        // The primitive's own collider is removed so that only the item's box collider remains;
        // Destroy takes effect at the end of the frame.
        Object.Destroy(g.GetComponent<Collider>());
        g.transform.SetParent(parent, false);
        g.transform.localScale = scale;
        g.transform.localPosition = pos;
        var m = new Material(Shader.Find("HDRP/Lit"));
        m.SetColor("_BaseColor", color);
        // inserts mats : juste l'image portee par les materiaux. Pieces : or/argent
        m.SetColor("_EmissiveColor", color * (tex != null ? 0.4f : glow));
        m.SetFloat("_Metallic", tex != null ? 0f : 0.6f);
        m.SetFloat("_Smoothness", 0.6f);
        if (tex != null) m.SetTexture("_BaseColorMap", tex);
        g.GetComponent<Renderer>().sharedMaterial = m;
        return g.transform;
    }

    private static Texture2D Engrave(Color metal, bool skull)
    {
        // Multiplying a Color also scales its alpha, so alpha is set back to 1 to keep the ink
        // opaque.
        var ink = metal * 0.30f;
        ink.a = 1f;
        var px = new Color[128 * 128];
        for (int y = 0; y < 128; y++)
            for (int x = 0; x < 128; x++)
            {
                // u and v run from -0.5 to just under 0.5, with the disc centre at 0; the rim is
                // the ring between radii 0.4 and 0.44.
                float u = x / 128f - 0.5f, v = y / 128f - 0.5f;
                bool rim = Mathf.Sqrt(u * u + v * v) is > 0.4f and < 0.44f;
                bool emblem;
                // The face's mouth is a band 0.012 thick around v = -0.12 + 2u², kept to |u| <
                // 0.12; at u = 0.1 the band is centred on v = -0.10.
                if (skull) // crane : calotte + machoire, deux trous, nez
                    emblem = (In(u, v, 0f, 0.06f, 0.22f) || In(u, v, 0f, -0.10f, 0.13f)) &&
                             (!In(u, v, -0.08f, 0.04f, 0.055f) && !In(u, v, 0.08f, 0.04f, 0.055f) &&
                              !In(u, v, 0f, -0.05f, 0.025f));
                else // visage : tete, deux yeux, bouche en sourire
                    emblem = In(u, v, 0f, 0.02f, 0.24f) &&
                             !In(u, v, -0.08f, 0.07f, 0.035f) && !In(u, v, 0.08f, 0.07f, 0.035f) &&
                             !(Mathf.Abs(u) < 0.12f && Mathf.Abs(v - (-0.12f + 2f * u * u)) < 0.012f);
                px[y * 128 + x] = (rim || emblem) ? ink : metal;
            }
        var t = new Texture2D(128, 128);
        t.SetPixels(px);
        t.Apply();
        return t;
    }

    /// <summary>
    /// This is a strict point-in-circle test on squared distances, so no square root is needed.
    /// </summary>
    private static bool In(float u, float v, float cx, float cy, float r) =>
        (u - cx) * (u - cx) + (v - cy) * (v - cy) < r * r;
}
