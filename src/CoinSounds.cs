using UnityEngine;

namespace CoinOfDeath;

/// Sons de la scene. Les enregistrements manquent : clips muets, nommes d'apres le champ.
public static class CoinSounds
{
    public static readonly AudioClip Throw = AudioClip.Create("Throw", 44100, 1, 44100, false);
    public static readonly AudioClip Ambience = AudioClip.Create("Ambience", 44100, 1, 44100, false);
    public static readonly AudioClip Landing = AudioClip.Create("Landing", 44100, 1, 44100, false);
}
