using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Rendering;

namespace CoinOfDeath;

public class CoinCinematic : MonoBehaviour
{
    public static CoinCinematic Instance;
    private bool playing;
    private Camera cam;
    private Transform coin, fist;

    private Vector3 camPos, lookAt;
    private float shake, roll, tension;
    private GUIStyle style;

    private float fov = 60f;
    private float beat = 3f;  // Time.time frequency of the pulse while tense
    private string title = "", sub = "";
    private Color titleColor = Color.white;

    const float ThrowDuration = 1.3f;

    /// At the top of the flip, time runs at SlowMoMinSpeed of normal. The bump is exp(-((p-0.5)/SlowMoWidth)^2),
    /// with no plateau around the peak: time slows down continuously, then recovers.
    const float SlowMoMinSpeed = 0.07f;
    const float SlowMoWidth = 0.09f;

    /// Volumes of the sound effects and of the ambience loop.
    const float SfxVolume = 1f;
    const float AmbienceVolume = 0.8f;

    AudioSource sfx, amb;

    private void Awake()
    {
        Instance = this;
        sfx = gameObject.AddComponent<AudioSource>();
        sfx.playOnAwake = false;
        // A spatialBlend of 0 plays both sources in 2D, at the same loudness wherever the camera
        // is.
        sfx.spatialBlend = 0f;

        amb = gameObject.AddComponent<AudioSource>();
        amb.playOnAwake = false;
        amb.spatialBlend = 0f;
        amb.loop = true;
    }

    /// Renderers forced on, and forced off, each time the cinematic camera renders.
    private readonly List<Renderer> forceShow = new List<Renderer>();
    private readonly List<Renderer> forceHide = new List<Renderer>();

    /// Layer the forced-visible renderers are moved to: the body's own layer, added to the cinematic
    /// camera's culling mask.
    private int showLayer = 3;

    // The body's renderers are forced again just before each render of the cinematic camera, so that vanilla
    // culling switching them back cannot hide them. Tracked body renderers only; no other rendering is touched.
    private void OnEnable()
    {
        RenderPipelineManager.beginCameraRendering += OnBeginCamera;
        Camera.onPreCull += OnPreCullCamera;
    }

    private void OnDisable()
    {
        RenderPipelineManager.beginCameraRendering -= OnBeginCamera;
        Camera.onPreCull -= OnPreCullCamera;
    }

    /// <summary>
    /// Forcing happens in both hooks because a scriptable pipeline raises beginCameraRendering and
    /// the built-in pipeline raises onPreCull. It only happens for the cinematic camera while
    /// playing.
    /// </summary>
    private void OnBeginCamera(ScriptableRenderContext ctx, Camera c)
    {
        if (playing && c == cam)
            ApplyForced();
    }

    private void OnPreCullCamera(Camera c)
    {
        if (playing && c == cam)
            ApplyForced();
    }

    void ApplyForced()
    {
        foreach (Renderer rd in forceShow)
        {
            // Skipped when destroyed during the cinematic, for instance with a player gone.
            if (rd == null) continue;
            rd.enabled = true;
            rd.forceRenderingOff = false;
            // Renderers shown because they were ShadowsOnly draw nothing but their shadow, so
            // switching the mode to On is what makes the body appear.
            rd.shadowCastingMode = ShadowCastingMode.On;

            rd.gameObject.layer = showLayer;

            if (rd is SkinnedMeshRenderer sm)
                sm.updateWhenOffscreen = true; // skinned body still posed while the spectate camera tracks someone else
        }
        foreach (Renderer rd in forceHide)
            if (rd != null) rd.enabled = false;
    }

    //  FLOW

    public Coroutine Play(ulong holderId, ulong targetId, int side, int choice)
        => playing ? null : StartCoroutine(Run(holderId, targetId, side, choice));

    /// <summary>
    /// 0 is "PILE"; any other value is "FACE".
    /// </summary>
    static string SideName(int s) => s == 0 ? "PILE" : "FACE";

    /// t goes from 0 to 1 over duration.
    Coroutine T(float duration, System.Action<float> step) => StartCoroutine(Tween(duration, step));

    static IEnumerator Tween(float duration, System.Action<float> step)
    {
        // Steps run once per frame on scaled Time.deltaTime. The final step(1) guarantees the end
        // state even when the last frame overshoots. With a duration of 0, only step(1) runs.
        for (float t = 0f; t < duration; t += Time.deltaTime)
        {
            step(t / duration);
            yield return null;
        }
        step(1f);
    }

    /// Slow-motion weight over the flip, from 0 at the throw to 1 at the top of the flip and back to 0 at the
    /// catch, so time only slows around the top and is back to normal speed at both ends.
    static float SlowMoBump(float p) => Mathf.Exp(-Mathf.Pow((p - 0.5f) / SlowMoWidth, 2f));

    IEnumerator Run(ulong holderId, ulong targetId, int side, int choice)
    {
        PlayerControllerB local = Players.Local;
        PlayerControllerB holder = Players.GetById(holderId);
        PlayerControllerB target = Players.GetById(targetId);
        // Bails out before playing is set and before the try, so there is nothing to restore.
        if (holder == null || target == null) yield break;

        playing = true;
        // The target dies exactly when the called side differs from the result.
        bool dies = side != choice;
        string holderName = holder.playerUsername;
        string targetName = target.playerUsername;

        Vector3 hPos = holder.transform.position;
        Vector3 f = target.transform.position - hPos;
        // Falls back to the holder's facing when the target is within 0.1 units, the holder
        // included. Flattened so the shots stay level.
        if (f.sqrMagnitude < 0.01f) f = holder.transform.forward;
        f.y = 0f;
        f.Normalize();
        // When holders flip for themselves, a point 1.6 units ahead stands in as the other side of
        // the face-off.
        Vector3 tPos = holder != target ? target.transform.position : hPos + f * 1.6f;
        Vector3 r = Vector3.Cross(Vector3.up, f);
        Vector3 hHead = holder.gameplayCamera.transform.position;
        Vector3 tHead = holder != target ? target.gameplayCamera.transform.position : hHead + f * 1.6f;
        float height = hHead.y - hPos.y;
        Vector3 mid = (hPos + tPos) / 2f + Vector3.up * height * 0.5f;
        Vector3 bodyMid = hPos + Vector3.up * height * 0.55f;
        Vector3 hand = holder.serverItemHolder.position;
        float floorY = hPos.y + 0.02f;
        Vector3 land = new Vector3(hand.x, floorY, hand.z);
        Vector3 throwCam = hPos + f * 0.8f + r * 2.4f + Vector3.up * height * 0.6f;
        Vector3 fallCam = land + r * 1.1f + f * 0.3f + Vector3.up * 0.7f;

        // The coin and fist are built once and reused by later plays; finally hides them.
        if (coin == null)
        {
            coin = CoinModel.Create();
            coin.localScale = Vector3.one * 1.3f;
            fist = CoinModel.Part(PrimitiveType.Sphere, null, Vector3.zero, CoinModel.Skin, default(Vector3), null, 0.5f);
        }
        coin.SetPositionAndRotation(hand, Quaternion.identity);
        coin.gameObject.SetActive(true);
        fist.gameObject.SetActive(false);

        cam = StartOfRound.Instance.spectateCamera;
        Vector3 camWasPos = cam.transform.position;
        Quaternion camWasRot = cam.transform.rotation;
        float camWasFov = cam.fieldOfView;
        int camWasMask = cam.cullingMask;
        bool lookWas = local.disableLookInput;
        bool moveWas = local.disableMoveInput;
        GrabbableObject held = holder.currentlyHeldObjectServer;
        Renderer[] heldRenderers = held != null ? held.GetComponentsInChildren<Renderer>().Where(rd => rd.enabled).ToArray() : new Renderer[0];
        // Left null until ShowFullBody returns, so finally only restores what was changed.
        System.Action restoreHolder = null, restoreTarget = null;

        void Set(Vector3 pos, Vector3 look, float fieldOfView)
        {
            camPos = pos;
            lookAt = look;
            fov = fieldOfView;
        }

        try
        {
            local.disableLookInput = local.disableMoveInput = true;
            restoreHolder = ShowFullBody(holder);
            if (target != holder)
                restoreTarget = ShowFullBody(target);
            // Hidden for the whole cinematic. Finally re-enables them (only those that were shown),
            // skipping any destroyed meanwhile.
            foreach (Renderer rd in heldRenderers)
                rd.enabled = false;

            // Wide establishing shot of both players.
            Set(mid + r * 4.2f, mid, 60f);
            StartOfRound.Instance.SwitchCamera(cam);
            sub = holderName + " lance la piece...";
            yield return T(1.6f, p =>
            {
                Set(mid + r * Mathf.Lerp(4.2f, 3.2f, p) + Vector3.up * 0.2f, mid, 60f);
                shake = 0.003f * p;
                tension = 0.3f * p;
            });

            // The flip, slowed down around its top.
            float spins = 5f + side * 0.5f;
            sfx.PlayOneShot(CoinSounds.Throw, SfxVolume);
            amb.clip = CoinSounds.Ambience;
            amb.volume = 0f;
            amb.Play();
            float flip = 0f;
            while (flip < 1f)
            {
                // Progress advances at normal speed scaled by Lerp(1, SlowMoMinSpeed, bump). At
                // flip 0 and 1 the bump is about exp(-30.9), so the rate is 1/1.3 per second; at
                // flip 0.5 it is 0.07 of that. Min keeps the last frame exactly at 1 so the loop
                // ends on the catch pose.
                flip = Mathf.Min(1f, flip + Time.deltaTime * Mathf.Lerp(1f, SlowMoMinSpeed, SlowMoBump(flip)) / ThrowDuration);
                // A parabola that is 0 at both ends and peaks at 0.9 units above the hand at flip
                // 0.5.
                float rise = 3.6f * flip * (1f - flip);
                coin.position = hand + Vector3.up * rise;
                coin.rotation = Quaternion.AngleAxis(spins * 360f * flip, r);
                // Width 0.2 against the 0.09 of the slow-motion bump, so the camera closes in
                // before time slows and pulls out after it recovers.
                float close = Mathf.SmoothStep(0f, 1f, Mathf.Exp(-Mathf.Pow((flip - 0.5f) / 0.2f, 2f)));
                Vector3 closeCam = coin.position + r * 1.2f + Vector3.up * 0.1f;
                Vector3 wideLook = Vector3.Lerp(bodyMid, coin.position, 0.6f);
                Set(Vector3.Lerp(throwCam, closeCam, close), Vector3.Lerp(wideLook, coin.position, close), Mathf.Lerp(55f, 32f, close));
                shake = 0.004f + 0.012f * close;
                tension = 0.3f + 0.2f * flip + 0.3f * close;
                amb.volume = AmbienceVolume * Mathf.Exp(-Mathf.Pow((flip - 0.5f) / 0.25f, 2f));
                yield return null;
            }

            // Caught in the fist.
            coin.gameObject.SetActive(false);
            fist.position = hand;
            fist.localScale = Vector3.one * 0.13f;
            fist.gameObject.SetActive(true);
            // Taken from the last flip frame so the fade starts with no jump in volume.
            float ambFrom = amb.volume;
            yield return T(0.4f, p =>
            {
                Set(Vector3.Lerp(throwCam, hHead + f * 1.1f + r * 0.9f, p), Vector3.Lerp(bodyMid, hHead, p), Mathf.Lerp(55f, 40f, p));
                shake = Mathf.Lerp(0.025f, 0.008f, p);
                tension = 0.5f + 0.2f * p;
                amb.volume = Mathf.Lerp(ambFrom, 0f, p);
            });

            // Face-off: shots over each player's shoulder in turn, tighter and tighter.
            amb.Stop();
            sub = "";
            yield return T(3.6f, p =>
            {
                // Over 3.6 s the shots last 1.08, 0.9, 0.72, 0.54 and 0.36 s. Even shots are over
                // the target's shoulder, odd ones over the holder's.
                int shot = p < 0.3f ? 0 : p < 0.55f ? 1 : p < 0.75f ? 2 : p < 0.9f ? 3 : 4;
                bool fromTarget = shot % 2 == 0;
                Vector3 eye = fromTarget ? tHead : hHead;
                Vector3 other = fromTarget ? hHead : tHead;
                Vector3 dir = other - eye;
                dir.y = 0f;
                dir.Normalize();
                Set(eye - dir * 0.5f + Vector3.Cross(Vector3.up, dir) * 0.35f + Vector3.up * 0.05f, other, Mathf.Lerp(42f, 22f, p));
                shake = Mathf.Lerp(0.006f, 0.02f, p);
                roll = 4f * p;
                beat = Mathf.Lerp(3f, 7f, p);
                tension = 1f;
            });

            // The coin drops to the floor.
            Quaternion rest = Quaternion.AngleAxis(side * 180f, r);
            coin.gameObject.SetActive(true);
            yield return T(0.5f, p =>
            {
                // The fist shrinks to nothing by p = 1/3 while the coin falls.
                fist.localScale = Vector3.one * 0.13f * Mathf.Clamp01(1f - p * 3f);
                // p * p eases in, so the coin accelerates as it falls.
                coin.position = new Vector3(hand.x, Mathf.Lerp(hand.y, floorY, p * p), hand.z);
                // Two turns that unwind to exactly the rest pose at p = 1.
                coin.rotation = Quaternion.AngleAxis(720f * (1f - p), r) * rest;
                Set(fallCam, Vector3.Lerp(hand, land + Vector3.up * 0.05f, p), 45f);
                shake = 0.012f * (1f - p);
                roll = 4f * (1f - p);
            });

            // The verdict.
            sfx.PlayOneShot(CoinSounds.Landing, SfxVolume);
            fist.gameObject.SetActive(false);
            title = SideName(side);
            titleColor = side == 0 ? CoinModel.Gold : CoinModel.Silver;
            sub = targetName + " avait choisi " + SideName(choice) + "\n"
                + (dies
                    ? "<color=#ff5050>" + targetName + " meurt...</color>"
                    : "<color=#6aff6a>" + targetName + " est epargne.</color>");
            yield return T(0.25f, p =>
            {
                // Bounce of 0.24 * p * (1 - p): 0.06 units high at p = 0.5, back on the floor at
                // the end.
                coin.position = land + Vector3.up * 0.24f * p * (1f - p);
                shake = 0.03f * (1f - p);
            });
            yield return T(2.3f, p =>
            {
                Set(Vector3.Lerp(fallCam, land + r * 0.5f + Vector3.up * 0.3f, p), land + Vector3.up * 0.05f, 45f);
                // Stays at 1 until p = 2/3, then fades to 0 by the end.
                tension = Mathf.Clamp01(3f * (1f - p));
            });
        }
        finally
        {
            // Cleared first so the camera hooks and LateUpdate stop forcing renderers that are
            // about to be put back.
            playing = false;
            title = sub = "";
            roll = shake = tension = 0f;
            beat = 3f;
            local.disableLookInput = lookWas;
            local.disableMoveInput = moveWas;
            amb.Stop();
            restoreHolder?.Invoke();
            restoreTarget?.Invoke();
            forceShow.Clear();
            forceHide.Clear();
            cam.cullingMask = camWasMask;
            foreach (Renderer rd in heldRenderers)
                if (rd != null) rd.enabled = true;
            if (coin != null) coin.gameObject.SetActive(false);
            if (fist != null) fist.gameObject.SetActive(false);
            cam.fieldOfView = camWasFov;
            // The camera is handed back and repositioned only if it is still the active one; if
            // another camera took over during the cinematic, that choice is kept. A dead player
            // keeps spectating.
            if (StartOfRound.Instance.activeCamera == cam)
            {
                StartOfRound.Instance.SwitchCamera(local.isPlayerDead ? cam : local.gameplayCamera);
                cam.transform.SetPositionAndRotation(camWasPos, camWasRot);
            }
            // Every client plays the cinematic, but only the target's own client kills its player,
            // and only after camera and input are restored. The isPlayerDead check stops a second
            // kill.
            if (dies && local.actualClientId == targetId && !local.isPlayerDead)
                local.KillPlayer(Vector3.zero, true, CauseOfDeath.Unknown, 0, default(Vector3), false);
        }
    }

    /// Shows the whole <paramref name="p"/> body for the cinematic: the model replacement's skin where one is
    /// found, in place of the vanilla body and first-person model; otherwise the renderers drawn as shadow only.
    /// Deactivated objects on the way to a shown renderer are activated, and configured materials are swapped
    /// for an invisible one. The returned callback puts everything back.
    System.Action ShowFullBody(PlayerControllerB p)
    {
        FindReplacement(p, out GameObject model, out GameObject viewModel);

        Renderer[] all = p.GetComponentsInChildren<Renderer>(true);
        var vanilla = new HashSet<Renderer>(new Renderer[] { p.thisPlayerModel, p.thisPlayerModelLOD1,
            p.thisPlayerModelLOD2, p.thisPlayerModelArms }.Where(r => r != null));
        var view = new HashSet<Renderer>();
        if (viewModel != null)
            foreach (Renderer rd in viewModel.GetComponentsInChildren<Renderer>(true))
                view.Add(rd);

        var show = new HashSet<Renderer>(); // renderers forced on during the cinematic
        var restores = new List<Action>();
        var roots = new List<string>();

        // Collected first, so the replacement's renderers are already in show and the loop below
        // skips them.
        if (model != null) Collect(model.transform, model.transform.parent);

        foreach (Renderer rd in all)
        {
            // Only skinned renderers are sorted here; mesh renderers join only through Collect or
            // the shadow-only branch.
            if (!(rd is SkinnedMeshRenderer)
                || vanilla.Contains(rd) || view.Contains(rd)
                || show.Contains(rd)) continue;

            if (rd.GetComponentInParent<GrabbableObject>() != null)
                continue;

            // Other skinned renderers: a piece rooted straight under the body, outside the vanilla model's
            // hierarchy, is collected whole; one beside the vanilla model is treated as vanilla; any other is
            // shown on its own.
            Transform root = rd.transform;
            while (root.parent != null && root.parent != p.transform) root = root.parent;

            // True when this root holds the vanilla body model.
            bool holdsBody = p.thisPlayerModel != null && p.thisPlayerModel.transform.IsChildOf(root);
            if (root.parent == p.transform && !holdsBody)
                Collect(root, p.transform);
            else if (holdsBody && p.thisPlayerModel != null && rd.transform.parent == p.thisPlayerModel.transform.parent)
                vanilla.Add(rd);
            else if (show.Add(rd))
                Activate(rd.transform, p.transform);
        }

        var hide = new List<Renderer>();
        if (show.Count > 0)
        {
            // A replacement skin is shown instead of the vanilla body and the first-person model.
            hide.AddRange(vanilla);
            hide.AddRange(view);

            // Whatever looks like a helmet, by its name or its materials' names, is hidden too; held items
            // are left alone.
            var candidates = new HashSet<Renderer>(all);
            foreach (Renderer rd in show) candidates.Add(rd);
            foreach (Renderer rd in candidates)
            {
                if (rd == null || !(rd is SkinnedMeshRenderer || rd is MeshRenderer)) continue;
                if (vanilla.Contains(rd) || view.Contains(rd) || hide.Contains(rd)) continue;
                if (rd.GetComponentInParent<GrabbableObject>() != null) continue;
                if (!LooksLikeHelmet(rd, p.transform)) continue;

                // Removed from show so ApplyForced does not switch a helmet back on.
                show.Remove(rd);
                hide.Add(rd);
            }
        }
        else
        {
            // No model replacement found: show what is drawn as shadow only (the body culled from first
            // person), but hide the first-person arms.
            foreach (Renderer rd in all)
                if ((rd is SkinnedMeshRenderer || rd is MeshRenderer) && rd.shadowCastingMode == ShadowCastingMode.ShadowsOnly)
                    show.Add(rd);
            if (p.thisPlayerModelArms != null)
            {
                show.Remove(p.thisPlayerModelArms);
                hide.Add(p.thisPlayerModelArms);
            }
        }

        CoinPlugin.mls.LogInfo("[Cinematique] " + p.playerUsername + " : skin = "
            + (roots.Count > 0 ? string.Join(", ", roots.ToArray()) : "aucun (corps d'origine)")
            + " | vue 1ere personne = " + (viewModel != null ? viewModel.name : "aucune")
            + " | rendus montres = " + show.Count + ", caches = " + hide.Count);

        // Material slots whose name holds one of the configured fragments (lower case, separated by commas or
        // semicolons) are swapped for the invisible material while the cinematic runs.
        var tokens = new List<string>();
        // An empty or null setting gives no tokens and no swap. Example: "Visor; glass" gives
        // "visor" and "glass".
        foreach (string tok in (CoinPlugin.HideMaterials.Value ?? "").ToLowerInvariant().Split(',', ';'))
            if (tok.Trim().Length > 0) tokens.Add(tok.Trim());

        foreach (Renderer rd in show)
        {
            // The original array is kept for the restore; only the clone is edited.
            Material[] mats = rd.sharedMaterials;
            Material[] swapped = (Material[])mats.Clone();
            bool changed = false;

            for (int i = 0; i < swapped.Length; i++)
            {
                if (swapped[i] == null)
                    continue;

                string nm = swapped[i].name.ToLowerInvariant();

                bool hidden = false;
                foreach (string t in tokens) if (nm.Contains(t)) { hidden = true; break; }

                if (hidden) { swapped[i] = InvisibleMaterial(); changed = true; }
            }
            if (changed)
            {
                rd.sharedMaterials = swapped;
                restores.Add(() =>
                {
                    if (rd != null) rd.sharedMaterials = mats;
                });
            }
        }

        // Everything switched on is switched back (visible flag, forced-off, shadow mode, layer) by the callback.
        var saved = new List<SavedRenderer>();
        // Each renderer is snapshotted before ApplyForced runs below; taken afterwards, the
        // snapshot would hold the forced values and the callback would put back the forced state.
        foreach (Renderer rd in show) saved.Add(new SavedRenderer(rd));
        foreach (Renderer rd in hide) saved.Add(new SavedRenderer(rd));

        // These lists collect renderers from both players and are only emptied in Run's finally
        // block.
        forceShow.AddRange(show);
        forceHide.AddRange(hide);
        // Overwritten on each call, so when holder and target differ, the target's layer is used
        // for every forced renderer, the holder's included.
        showLayer = p.thisPlayerModel != null ? p.thisPlayerModel.gameObject.layer : 3;
        cam.cullingMask |= 1 << showLayer; // so the cinematic camera renders them

        ApplyForced(); // right away, not only before the next camera's culling

        LODGroup[] lods = p.GetComponentsInChildren<LODGroup>(true);
        // Forced to the most detailed level for the cinematic. -1 in the callback returns to
        // automatic selection.
        foreach (LODGroup lod in lods) lod.ForceLOD(0);

        return () =>
        {
            foreach (SavedRenderer s in saved)
            {
                if (s.R == null) continue;
                s.R.enabled = s.Enabled;
                s.R.forceRenderingOff = s.ForceOff;
                s.R.shadowCastingMode = s.Shadow;
                s.R.gameObject.layer = s.Layer;
                if (s.R is SkinnedMeshRenderer sm) sm.updateWhenOffscreen = s.Offscreen;
            }
            // Materials and activated objects are restored after renderer state; this includes
            // turning back off the objects Activate switched on.
            foreach (Action a in restores) a();
            foreach (LODGroup lod in lods) if (lod != null) lod.ForceLOD(-1);
        };

        void Activate(Transform t, Transform stop)
        {
            for (; t != null && t != stop; t = t.parent)
            {
                GameObject g = t.gameObject;
                // Only objects that were inactive are recorded, so the restore turns off exactly
                // those.
                if (g.activeSelf) continue;
                g.SetActive(true);
                restores.Add(() =>
                {
                    if (g != null) g.SetActive(false);
                });
            }
        }

        void Collect(Transform root, Transform stop)
        {
            roots.Add(root.name);
            foreach (Renderer rd in root.GetComponentsInChildren<Renderer>(true))
            {
                if (!(rd is SkinnedMeshRenderer || rd is MeshRenderer) || vanilla.Contains(rd) || view.Contains(rd)) continue;
                if (show.Add(rd)) Activate(rd.transform, stop);
            }
        }
    }

    /// The model replacement's full-body skin and its first-person skin, read by reflection off the first
    /// component whose type, or a base type, is named like a replacement, from its replacementModel and
    /// replacementViewModel fields or properties.
    static void FindReplacement(PlayerControllerB p, out GameObject model, out GameObject viewModel)
    {
        model = null;
        viewModel = null;

        foreach (MonoBehaviour m in p.GetComponentsInChildren<MonoBehaviour>(true))
        {
            if (m == null) continue;

            bool isReplacement = false;
            for (Type t = m.GetType(); t != null; t = t.BaseType)
                if (t.Name.Contains("Replacement")) { isReplacement = true; break; }
            if (!isReplacement) continue;

            // Base types are walked because a lookup on the component's own type does not return
            // private fields declared on a base.
            for (Type t = m.GetType(); t != null; t = t.BaseType)
            {
                if (model == null) model = ReadObject(m, t, "replacementModel",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);
                if (viewModel == null) viewModel = ReadObject(m, t, "replacementViewModel",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);
            }

            // Stops at the first component with a model. A view model read from an earlier
            // component without a model is kept.
            if (model != null) return;
        }
    }

    /// A fully transparent HDRP/Lit material with no emission, metallic or smoothness and its shadow pass
    /// switched off, created once and shared by every swapped slot.
    static Material InvisibleMaterial()
    {
        // Created once per process and shared by every swapped slot.
        if (invisible != null) return invisible;

        invisible = new Material(Shader.Find("HDRP/Lit"));
        invisible.name = "CoinOfDeath_Invisible";

        invisible.SetFloat("_SurfaceType", 1f);
        invisible.SetFloat("_BlendMode", 0f);
        invisible.SetFloat("_SrcBlend", 1f);
        // With source blend One (1) and destination blend OneMinusSrcAlpha (10), a zero-alpha
        // black source adds 0 and keeps the destination as is.
        invisible.SetFloat("_DstBlend", 10f);
        invisible.SetFloat("_ZWrite", 0f);
        invisible.SetFloat("_AlphaCutoffEnable", 0f);
        invisible.SetFloat("_EnableBlendModePreserveSpecularLighting", 0f);
        invisible.SetFloat("_Metallic", 0f);
        invisible.SetFloat("_Smoothness", 0f);
        invisible.SetColor("_BaseColor", new Color(0f, 0f, 0f, 0f));
        invisible.SetColor("_EmissiveColor", Color.black);
        invisible.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        invisible.DisableKeyword("_BLENDMODE_PRESERVE_SPECULAR_LIGHTING");
        invisible.SetOverrideTag("RenderType", "Transparent");
        invisible.SetShaderPassEnabled("ShadowCaster", false);
        // 3000 is the Transparent render queue.
        invisible.renderQueue = 3000;
        return invisible;
    }

    /// Where a renderer sits, as a short hierarchy path.
    static string PathOf(Transform t)
    {
        string path = t.name;
        // At most 8 parents, so the path has up to 9 names.
        for (int i = 0; i < 8 && t.parent != null; i++)
        {
            t = t.parent;
            path = t.name + "/" + path;
        }
        return path;
    }

    /// Whether a renderer is a helmet: named as one anywhere on its way up to the body (at most 12 levels),
    /// or wearing a material named as one.
    static bool LooksLikeHelmet(Renderer rd, Transform stop)
    {
        int climbed = 0;
        // The body's own transform is not checked. The climb stops after 12 levels.
        for (Transform t = rd.transform; t != null && t != stop && climbed < 12; t = t.parent)
        {
            if (HelmetName(t.name)) return true;
            climbed++;
        }

        foreach (Material m in rd.sharedMaterials)
            if (m != null && HelmetName(m.name)) return true;
        return false;
    }

    static bool HelmetName(string n)
    {
        n = n.ToLowerInvariant();
        // Substring match, so any name containing these letters counts, in any case.
        return n.Contains("helm") || n.Contains("visor");
    }


    static GameObject ReadObject(object o, Type t, string name, System.Reflection.BindingFlags f)
    {
        object v = t.GetField(name, f)?.GetValue(o);
        if (v == null)
        {
            // A getter that throws counts as no value. Anything that is not a GameObject also
            // reads as null.
            try { v = t.GetProperty(name, f)?.GetValue(o, null); } catch { }
        }
        return v as GameObject;
    }

    /// What ShowFullBody changes on a renderer, remembered to put it back afterwards.
    private class SavedRenderer
    {
        public Renderer R;
        public bool Enabled, Offscreen, ForceOff;
        public int Layer;
        public ShadowCastingMode Shadow;

        public SavedRenderer(Renderer r)
        {
            R = r;
            Enabled = r.enabled;
            ForceOff = r.forceRenderingOff;
            Layer = r.gameObject.layer;
            Shadow = r.shadowCastingMode;
            Offscreen = r is SkinnedMeshRenderer sm && sm.updateWhenOffscreen;
        }
    }

    static Material invisible;

    const bool DumpRenderers = false;

    void LateUpdate()
    {
        if (!playing || cam == null) return;

        ApplyForced();

        Vector3 pos = camPos;

        // Geometry between the look point and the camera pulls the camera to 90% of the way to the
        // hit. Example: a wall 2 units away puts the camera at 1.8.
        if (Physics.Linecast(lookAt, pos, out RaycastHit hit, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
            pos = Vector3.Lerp(lookAt, hit.point, 0.9f);

        cam.fieldOfView = fov;
        cam.transform.SetPositionAndRotation(
            pos + UnityEngine.Random.insideUnitSphere * shake,
            Quaternion.LookRotation(lookAt - pos) * Quaternion.AngleAxis(roll, Vector3.forward));
    }

    void OnGUI()
    {
        if (!playing) return;

        float w = Screen.width, h = Screen.height;
        // Built inside OnGUI because GUI.skin is only usable there.
        if (style == null)
            style = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold, richText = true };

        Rect full = new Rect(0, 0, w, h);

        // Shadow dim of the tension
        GUI.color = new Color(0, 0, 0, tension * 0.3f);
        GUI.DrawTexture(full, Texture2D.whiteTexture);

        // The red pulse, but only sharp when actually reaching the height
        float pulse = Mathf.Pow(Mathf.Abs(Mathf.Sin(Time.time * beat)), 12f);
        GUI.color = new Color(0.6f, 0, 0, tension * 0.35f * pulse);
        GUI.DrawTexture(full, Texture2D.whiteTexture);

        // The black bars
        GUI.color = Color.black;
        // Each bar covers 12% of the screen height at tension 1 and none at 0.
        float bar = h * 0.120f * tension;
        GUI.DrawTexture(new Rect(0, 0, w, bar), Texture2D.whiteTexture);
        GUI.DrawTexture(new Rect(0, h - bar, w, bar), Texture2D.whiteTexture);

        DrawText(new Rect(0, h * 0.14f, w, h * 0.20f), title, (int)(h * 0.14f), titleColor);
        DrawText(new Rect(0, h * 0.74f, w, h * 0.13f), sub, (int)(h * 0.040f), Color.white);
        // GUI.color is shared state, so it is reset to avoid tinting later GUI drawing.
        GUI.color = Color.white;
    }

    void DrawText(Rect r, string text, int size, Color c)
    {
        style.fontSize = size;
        GUI.color = Color.black;
        // A black copy offset by 3 pixels serves as a drop shadow.
        GUI.Label(new Rect(r.x + 3, r.y + 3, r.width, r.height), text, style);
        GUI.color = c;
        GUI.Label(r, text, style);
    }
}
