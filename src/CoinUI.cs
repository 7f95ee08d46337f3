/*
 * Draws the coin's two IMGUI windows, switched by a single mode field. In Select, the holder picks
 * a living player and the challenge starts on the coin. In Choose, the challenged player gets Pile
 * and Face buttons, and the answer goes out through CoinNet. Opening either window frees the
 * cursor and turns off look input; Close restores both. Instance is set in Awake on the persistent
 * object that CoinPlugin creates.
 */
using UnityEngine;

namespace CoinOfDeath;

/// <summary>
/// 2 fenetres : choix de la cible (celui qui a la piece) et choix Pile/Face (le defie).
/// Un joueur mort ne peut pas etre choisi comme cible.
/// </summary>
public class CoinUI : MonoBehaviour
{
    public static CoinUI Instance;

    public bool IsOpen => mode != Mode.None;

    private void Awake() => Instance = this;

    public void OpenSelect(CoinBehavior c)
    {
        coin = c;
        // Clearing the flag keeps a pick from an earlier opening from carrying over.
        hasSelection = false;
        mode = Mode.Select;
        SetGameInput(false);
    }

    public void OpenChoose(ulong holder)
    {
        holderId = holder;
        mode = Mode.Choose;
        SetGameInput(false);
    }

    public void Close()
    {
        mode = Mode.None;
        SetGameInput(true);
    }

    private void SetGameInput(bool gameActive)
    {
        Cursor.lockState = gameActive ? CursorLockMode.Locked : CursorLockMode.None;
        Cursor.visible = !gameActive;
        var lp = Players.Local;
        // The local player may not exist yet, so look input is changed only when there is one.
        if (lp) lp.disableLookInput = !gameActive;
    }

    private void OnGUI()
    {
        // OnGUI runs every frame and draws a window only while its mode is set. On a 1920×1080
        // screen, Select is a 400-pixel square with its corner at (760, 340).
        if (mode == Mode.Select)
            GUI.Window(999, new Rect(Screen.width / 2 - 200, Screen.height / 2 - 200, 400, 400),
                DrawSelect, "Choix de la cible - Pile ou Face");
        else if (mode == Mode.Choose)
            GUI.Window(998, new Rect(Screen.width / 2 - 200, Screen.height / 2 - 100, 400, 200),
                DrawChoose, "Le Destin t'a designe !");
    }

    private void DrawSelect(int id)
    {
        GUILayout.Space(10);
        GUILayout.Label("Selectionne un joueur :");
        foreach (var p in StartOfRound.Instance.allPlayerScripts)
        {
            // Dead players and unused slots are skipped; the local player is still listed and
            // marked "(toi)".
            if (!p.isPlayerControlled || p.isPlayerDead) continue;
            bool sel = hasSelection && selectedId == p.actualClientId;
            string name = p.playerUsername + (p == Players.Local ? " (toi)" : "") + (sel ? "  [SELECTIONNE]" : "");
            if (GUILayout.Button(name, GUILayout.Height(30)))
            {
                selectedId = p.actualClientId;
                hasSelection = true;
            }
        }
        GUILayout.FlexibleSpace();
        GUILayout.BeginHorizontal();
        // Valider does nothing until a player is picked. The coin and target are copied before
        // Close, and the challenge starts only if the coin still exists.
        if (GUILayout.Button("Valider", GUILayout.Height(40)) && hasSelection)
        {
            var c = coin;
            var target = selectedId;
            Close();
            if (c) c.StartChallenge(target);
        }
        if (GUILayout.Button("Annuler", GUILayout.Height(40)))
        {
            Close();
        }
        GUILayout.EndHorizontal();
    }

    private void DrawChoose(int id)
    {
        // The holder is looked up on every frame; if no controlled player has that id, the label
        // says "Quelqu'un".
        var h = Players.GetById(holderId);
        string who = h != null ? h.playerUsername : "Quelqu'un";
        GUILayout.Space(10);
        GUILayout.Label($"{who} te defie ! Si la piece montre l'autre cote, tu meurs.");
        GUILayout.Space(10);
        GUILayout.BeginHorizontal();
        if (GUILayout.Button("PILE", GUILayout.Height(60)))
        {
            // 0 means Pile and 1 means Face; the window closes right after the choice is sent.
            CoinNet.SendChoice(0);
            Close();
        }
        if (GUILayout.Button("FACE", GUILayout.Height(60)))
        {
            CoinNet.SendChoice(1);
            Close();
        }
        GUILayout.EndHorizontal();
    }

    private enum Mode { None, Select, Choose }
    private Mode mode = Mode.None;
    private CoinBehavior coin;
    private ulong selectedId;
    private bool hasSelection;
    private ulong holderId;
}
