// Stand-in for the Unity engine: audio clips and sources, WAV files read through UnityEngine.Networking web requests, asset bundles, image decoding, and the keyboard, cursor and screen state.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public enum AudioType
    {
        UNKNOWN = 0,
        WAV = 20
    }

    public enum AudioRolloffMode
    {
        Logarithmic = 0,
        Linear = 1
    }

    // A sound: its sample count, channels and rate.
    public partial class AudioClip : Object
    {
        public int samples;
        public int channels;
        public int frequency;
    }

    // A sound emitter in the world; it records the clips it was told to play.
    public partial class AudioSource : Behaviour
    {
        internal readonly List<(AudioClip clip, float volume)> playedShots = new List<(AudioClip, float)>();

        public bool playOnAwake = true;
        public bool loop;
        public float spatialBlend;
        public float dopplerLevel = 1f;
        public AudioRolloffMode rolloffMode;
        public float minDistance = 1f;
        public float maxDistance = 500f;
        public int priority = 128;

        /// <summary>
        /// Nothing is heard: the clip and volume are only recorded. A null clip is dropped without
        /// a message, unlike Unity, which plays the clip and logs an error for a null one.
        /// </summary>
        public void PlayOneShot(AudioClip _clip, float _volumeScale)
        {
            if (_clip != null)
            {
                playedShots.Add((_clip, _volumeScale));
            }
        }
    }

    // Assets packed in a file; the stand-in knows no packed assets, so a bundle that opens holds none.
    public partial class AssetBundle : Object
    {
        private readonly List<Object> assets = new List<Object>();

        public static AssetBundle LoadFromFile(string _path)
        {
            // Any existing file opens as a bundle, whatever it holds, unlike Unity, which gives
            // null for a file that is not a valid asset bundle.
            return File.Exists(_path) ? new AssetBundle { name = Path.GetFileName(_path) } : null;
        }

        public T[] LoadAllAssets<T>() where T : Object
        {
            var found = new List<T>();
            foreach (Object asset in assets)
            {
                if (asset is T typed)
                {
                    found.Add(typed);
                }
            }
            return found.ToArray();
        }

        public void Unload(bool _unloadAllLoadedObjects)
        {
            if (_unloadAllLoadedObjects)
            {
                foreach (Object asset in assets)
                {
                    Destroy(asset);
                }
            }
            assets.Clear();
            Destroy(this);
        }
    }

    public partial class Texture2D
    {
        private static Texture2D white;

        // A 4 x 4 white texture.
        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null)
                {
                    white = new Texture2D(4, 4, TextureFormat.ARGB32, false) { name = "UnityWhite" };
                    var pixels = new Color32[16];
                    for (int i = 0; i < pixels.Length; i++)
                    {
                        pixels[i] = new Color32(255, 255, 255, 255);
                    }
                    white.SetPixels32(pixels);
                }
                return white;
            }
        }

        // Takes the size from a PNG or JPEG file's header; other data is refused.
        internal bool LoadImageData(byte[] _data)
        {
            if (!TryReadImageSize(_data, out int w, out int h))
            {
                return false;
            }
            width = w;
            height = h;
            // Only the size comes from the file; the pixels are left all zero (clear black),
            // unlike Unity, which decodes the image into them.
            SetPixels32(new Color32[w * h]);
            return true;
        }

        private static bool TryReadImageSize(byte[] _data, out int _width, out int _height)
        {
            _width = 0;
            _height = 0;
            if (_data == null)
            {
                return false;
            }
            byte[] png = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            if (_data.Length >= 24 && _data.AsSpan(0, 8).SequenceEqual(png))
            {
                _width = (_data[16] << 24) | (_data[17] << 16) | (_data[18] << 8) | _data[19];
                _height = (_data[20] << 24) | (_data[21] << 16) | (_data[22] << 8) | _data[23];
                return _width > 0 && _height > 0;
            }
            if (_data.Length >= 4 && _data[0] == 0xFF && _data[1] == 0xD8)
            {
                int i = 2;
                while (i + 9 < _data.Length)
                {
                    if (_data[i] != 0xFF)
                    {
                        return false;
                    }
                    byte marker = _data[i + 1];
                    int segment = (_data[i + 2] << 8) | _data[i + 3];
                    if (marker >= 0xC0 && marker <= 0xC3)
                    {
                        _height = (_data[i + 5] << 8) | _data[i + 6];
                        _width = (_data[i + 7] << 8) | _data[i + 8];
                        return _width > 0 && _height > 0;
                    }
                    i += 2 + segment;
                }
            }
            return false;
        }
    }

    public static partial class ImageConversion
    {
        public static bool LoadImage(Texture2D _tex, byte[] _data)
        {
            return _tex != null && _tex.LoadImageData(_data);
        }
    }

    public enum KeyCode
    {
        None = 0,
        Tab = 9,
        Escape = 27
    }

    // The keys pressed this frame, as the host reports them.
    public static partial class Input
    {
        internal static readonly HashSet<KeyCode> keysDown = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode _key)
        {
            return keysDown.Contains(_key);
        }
    }

    public enum CursorLockMode
    {
        None = 0,
        Locked = 1
    }

    public static partial class Cursor
    {
        public static bool visible = true;
        public static CursorLockMode lockState;
    }

    public static partial class Screen
    {
        /// <summary>
        /// These are fixed values that code may set, unlike Unity, whose read-only width and height
        /// follow the window.
        /// </summary>
        public static int width = 1920;
        public static int height = 1080;
    }
}

namespace UnityEngine.Networking
{
    public partial class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequest webRequest;
    }

    public partial class DownloadHandler
    {
        internal byte[] data;
    }

    // Reads a WAV file into an audio clip.
    public partial class DownloadHandlerAudioClip : DownloadHandler
    {
        internal AudioClip audioClip;

        public static AudioClip GetContent(UnityWebRequest _www)
        {
            return (_www.downloadHandler as DownloadHandlerAudioClip)?.audioClip;
        }

        internal bool Decode(byte[] _bytes)
        {
            data = _bytes;
            // RIFF header, then chunks; "fmt " gives channels, rate and bits, "data" the samples.
            if (_bytes.Length < 12 || _bytes[0] != 'R' || _bytes[1] != 'I' || _bytes[2] != 'F' || _bytes[3] != 'F' || _bytes[8] != 'W' || _bytes[9] != 'A' || _bytes[10] != 'V' || _bytes[11] != 'E')
            {
                return false;
            }
            int channels = 0;
            int rate = 0;
            int bits = 0;
            int dataLength = -1;
            int at = 12;
            while (at + 8 <= _bytes.Length)
            {
                string id = System.Text.Encoding.ASCII.GetString(_bytes, at, 4);
                int size = BitConverter.ToInt32(_bytes, at + 4);
                if (id == "fmt " && at + 24 <= _bytes.Length)
                {
                    channels = BitConverter.ToInt16(_bytes, at + 10);
                    rate = BitConverter.ToInt32(_bytes, at + 12);
                    bits = BitConverter.ToInt16(_bytes, at + 22);
                }
                else if (id == "data")
                {
                    dataLength = Math.Min(size, _bytes.Length - at - 8);
                }
                at += 8 + size + (size & 1);
            }
            if (channels <= 0 || rate <= 0 || bits <= 0 || dataLength < 0)
            {
                return false;
            }
            audioClip = new AudioClip { channels = channels, frequency = rate, samples = dataLength / (channels * (bits / 8)) };
            return true;
        }
    }

    // A request for a URI; the stand-in serves file:// URIs from the disk.
    public partial class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress = 0,
            Success = 1,
            ConnectionError = 2,
            DataProcessingError = 4
        }

        internal string url;
        internal DownloadHandler downloadHandler;

        public Result result { get; private set; }
        public string error { get; private set; }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            try
            {
                var uri = new Uri(url);
                if (!uri.IsFile || !File.Exists(uri.LocalPath))
                {
                    result = Result.ConnectionError;
                    error = "Cannot connect to destination host";
                }
                else
                {
                    byte[] bytes = File.ReadAllBytes(uri.LocalPath);
                    if (downloadHandler is DownloadHandlerAudioClip audio && !audio.Decode(bytes))
                    {
                        result = Result.DataProcessingError;
                        error = "Unable to decode audio";
                    }
                    else
                    {
                        if (downloadHandler != null && downloadHandler.data == null)
                        {
                            downloadHandler.data = bytes;
                        }
                        result = Result.Success;
                    }
                }
            }
            catch (Exception e)
            {
                result = Result.ConnectionError;
                error = e.Message;
            }
            // The request has already finished when it is returned, unlike Unity, where it runs in
            // the background and completes on a later frame.
            return new UnityWebRequestAsyncOperation { webRequest = this, isDone = true };
        }

        public void Dispose()
        {
            downloadHandler = null;
        }
    }

    public static partial class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string _uri, AudioType _audioType)
        {
            // The audio type is ignored: every clip request gets the WAV reader, so other formats
            // end in DataProcessingError, unlike Unity, which decodes by the given type.
            return new UnityWebRequest { url = _uri, downloadHandler = new DownloadHandlerAudioClip() };
        }
    }
}
