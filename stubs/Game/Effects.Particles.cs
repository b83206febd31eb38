// Stand-in for 7 Days to Die: particle effects (which effect, where, its light, colour, sound and lifetime) and spawning them as objects in the scene.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ParticleEffect
{
    private static readonly Dictionary<int, string> names = new Dictionary<int, string>();

    public int ParticleId;
    public Vector3 pos;
    public Quaternion rot;
    public float lightValue;
    public Color color;
    public string debugName;
    public string soundName;
    public Transform parentTransform;
    public bool OLDCreateColliders;
    public float lifetime;
    public string eventName;

    public ParticleEffect()
    {
    }

    public ParticleEffect(string _name, Vector3 _pos, Quaternion _rot, float _lightValue, Color _color, string _soundName, Transform _parentTransform, float _lifetime = 0f, string _eventName = null)
    {
        ParticleId = ToId(_name);
        debugName = _name;
        pos = _pos;
        rot = _rot;
        lightValue = _lightValue;
        color = _color;
        soundName = _soundName;
        parentTransform = _parentTransform;
        lifetime = _lifetime;
        eventName = _eventName;
    }

    public ParticleEffect(string _name, Vector3 _pos, float _lightValue, Color _color, string _soundName, Transform _parentTransform, bool _OLDCreateColliders, float _lifetime = 0f, string _eventName = null)
        : this(_name, _pos, Quaternion.identity, _lightValue, _color, _soundName, _parentTransform, _lifetime, _eventName)
    {
        OLDCreateColliders = _OLDCreateColliders;
    }

    public void Read(System.IO.BinaryReader _br)
    {
        ParticleId = _br.ReadInt32();
        debugName = _br.ReadString();
        pos = new Vector3(_br.ReadSingle(), _br.ReadSingle(), _br.ReadSingle());
        rot = new Quaternion(_br.ReadSingle(), _br.ReadSingle(), _br.ReadSingle(), _br.ReadSingle());
        lightValue = _br.ReadSingle();
        color = new Color(_br.ReadSingle(), _br.ReadSingle(), _br.ReadSingle(), _br.ReadSingle());
        soundName = _br.ReadBoolean() ? _br.ReadString() : null;
        OLDCreateColliders = _br.ReadBoolean();
        lifetime = _br.ReadSingle();
        eventName = _br.ReadBoolean() ? _br.ReadString() : null;
    }

    // The parent transform stays local; the rest travels.
    public void Write(System.IO.BinaryWriter _bw)
    {
        _bw.Write(ParticleId);
        _bw.Write(debugName ?? string.Empty);
        _bw.Write(pos.x);
        _bw.Write(pos.y);
        _bw.Write(pos.z);
        _bw.Write(rot.x);
        _bw.Write(rot.y);
        _bw.Write(rot.z);
        _bw.Write(rot.w);
        _bw.Write(lightValue);
        _bw.Write(color.r);
        _bw.Write(color.g);
        _bw.Write(color.b);
        _bw.Write(color.a);
        _bw.Write(soundName != null);
        if (soundName != null)
        {
            _bw.Write(soundName);
        }
        _bw.Write(OLDCreateColliders);
        _bw.Write(lifetime);
        _bw.Write(eventName != null);
        if (eventName != null)
        {
            _bw.Write(eventName);
        }
    }

    // The id of an effect name (an FNV hash, without case); the same name always gives the same id.
    public static int ToId(string _name)
    {
        if (_name == null)
        {
            return 0;
        }
        uint hash = 2166136261;
        foreach (char c in _name.ToLowerInvariant())
        {
            hash = (hash ^ c) * 16777619;
        }
        int id = (int)(hash & int.MaxValue);
        names[id] = _name;
        return id;
    }

    public static string FromId(int _id)
    {
        return names.TryGetValue(_id, out string name) ? name : null;
    }

    // A new object for the effect, at its place under its parent, with its sound played for the entity that caused it.
    public static Transform SpawnParticleEffect(ParticleEffect _pe, int _entityThatCausedIt, bool _forceCreation = false, bool _worldSpawn = false)
    {
        // In this stub the effect is only an empty named object: its light value, colour and
        // lifetime are never applied, nothing removes it later, and the force-creation and
        // world-spawn flags are ignored. The game instead instantiates the effect's particle
        // prefab.
        var go = new GameObject(_pe.debugName ?? FromId(_pe.ParticleId) ?? "particle");
        Transform t = go.transform;
        if (_pe.parentTransform != null)
        {
            t.SetParent(_pe.parentTransform, false);
        }
        t.position = _pe.pos;
        t.rotation = _pe.rot;
        if (!string.IsNullOrEmpty(_pe.soundName))
        {
            PlaySoundInClient(_entityThatCausedIt, _pe.pos, _pe.soundName, 1f);
        }
        return t;
    }

    private static bool PlaySoundInClient(int entityId, Vector3 position, string soundName, float volumeScale)
    {
        return PlaySound(entityId, position, soundName, volumeScale);
    }

    private static bool PlaySoundInServer(int entityId, Vector3 position, string soundName, float volumeScale)
    {
        return PlaySound(entityId, position, soundName, volumeScale);
    }

    private static bool PlaySound(int _entityId, Vector3 _position, string _soundName, float _volumeScale)
    {
        if (string.IsNullOrEmpty(_soundName))
        {
            return false;
        }
        Audio.Manager.Play(_position, _soundName, _entityId, false, _volumeScale);
        return true;
    }
}
