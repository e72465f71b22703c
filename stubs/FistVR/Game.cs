// Stand-in for the game's managers and AI (FistVR): sound manager, game manager with the player
// body and scene settings, sosigs and power-ups. It records what the mod asks for; not the game.
using System.Collections.Generic;
using UnityEngine;

namespace FistVR
{
    public enum FVRPooledAudioType
    {
        GenericClose
    }

    public enum PowerupType
    {
        QuadDamage,
        Invincibility,
        MuscleMeat,
        Regen
    }

    public enum PowerUpIntensity
    {
        High
    }

    public enum PowerUpDuration
    {
        Short
    }

    public static class SM
    {
        /// <summary>
        /// Both play methods only add the event to Played; the game's sound manager plays it at
        /// pos.
        /// </summary>
        public static readonly List<AudioEvent> Played = new List<AudioEvent>();

        public static void PlayGenericSound(AudioEvent ev, Vector3 pos) { Played.Add(ev); }

        public static void PlayCoreSound(FVRPooledAudioType type, AudioEvent ev, Vector3 pos) { Played.Add(ev); }
    }

    public static class GM
    {
        public static FVRPlayerBody CurrentPlayerBody;
        public static FVRSceneSettings CurrentSceneSettings;
    }

    public class AIEntity : MonoBehaviour
    {
    }

    public class FVRPlayerBody : MonoBehaviour
    {
        public Transform Head;
        public List<AIEntity> PlayerEntities = new List<AIEntity>();
        public int IFF;
        public readonly List<PowerupType> Powers = new List<PowerupType>();

        public int GetPlayerIFF() { return IFF; }

        public void ActivatePower(PowerupType type, PowerUpIntensity intensity, PowerUpDuration duration, bool isPuke, bool isInverted, float durationOverride = -1f)
        {
            // Records only the type, ignoring intensity, duration and the flags; the game applies
            // the power to the player.
            Powers.Add(type);
        }
    }

    public class FVRSceneSettings : MonoBehaviour
    {
        public readonly List<(float Loudness, float Range, Vector3 Pos, int IFF, AIEntity Entity)> Sounds = new List<(float, float, Vector3, int, AIEntity)>();

        public void OnPerceiveableSound(float loudness, float range, Vector3 pos, int iff, AIEntity entity)
        {
            Sounds.Add((loudness, range, pos, iff, entity));
        }
    }

    public class Sosig : MonoBehaviour
    {
        public enum SosigBodyState
        {
            InControl,
            Dead
        }

        public SosigBodyState BodyState;
        public int IFF;
        public readonly List<PowerupType> Powers = new List<PowerupType>();

        public int GetIFF() { return IFF; }

        public void ActivatePower(PowerupType type, PowerUpIntensity intensity, PowerUpDuration duration, bool isPuke, bool isInverted)
        {
            Powers.Add(type);
        }
    }

    public class SosigLink : MonoBehaviour
    {
        public Sosig S;
    }

    public class ManagerSingleton<T> : MonoBehaviour where T : ManagerSingleton<T>
    {
        public static T Instance;

        private void Awake() { Instance = (T)this; }
    }

    /// <summary>The power-up manager: one cloud prefab per PowerupType value.</summary>
    public class PUM : ManagerSingleton<PUM>
    {
        public List<GameObject> PowerupCloud = new List<GameObject>();
    }

    public class PowerUp_Cloud : MonoBehaviour
    {
    }
}
