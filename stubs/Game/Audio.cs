// Stand-in for 7 Days to Die: the Audio namespace (the sound Manager and the Handle of a playing sound) and the LogLibrary namespace.
using System.Collections.Generic;
using UnityEngine;

namespace Audio
{
    // A sound being played, whose pitch can still be changed.
    public partial class Handle
    {
        public string soundGroupName;
        public Vector3 position;
        public int entityId;
        public float volumeScale = 1f;
        public float pitch;

        public void SetPitch(float _pitch)
        {
            pitch = _pitch;
        }
    }

    // Plays the game's sounds; the stand-in keeps the sounds it was asked to play, in order.
    public partial class Manager
    {
        internal static readonly List<Handle> played = new List<Handle>();

        public static void PlayXUiSound(AudioClip _audioClip, float _volumeScale)
        {
            if (_audioClip != null)
            {
                played.Add(new Handle { soundGroupName = _audioClip.name, entityId = -1, volumeScale = _volumeScale });
            }
        }

        public static void PlayInsidePlayerHead(string _soundGroupName, int _entityId, float _delay, bool _isLooping, bool _isUnique)
        {
            if (!string.IsNullOrEmpty(_soundGroupName))
            {
                played.Add(new Handle { soundGroupName = _soundGroupName, entityId = _entityId });
            }
        }

        // Plays the sound group at the position; the handle is given back when asked for.
        public static Handle Play(Vector3 _position, string _soundGroupName, int _entityId, bool _wantHandle, float _volumeScale)
        {
            if (string.IsNullOrEmpty(_soundGroupName))
            {
                return null;
            }
            var handle = new Handle { soundGroupName = _soundGroupName, position = _position, entityId = _entityId, volumeScale = _volumeScale };
            played.Add(handle);
            return _wantHandle ? handle : null;
        }
    }
}

// DTIO only names this namespace in a using line; a namespace exists in an assembly only through a type in it.
namespace LogLibrary
{
    internal static class LogLibraryNamespace
    {
    }
}
