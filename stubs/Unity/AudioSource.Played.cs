// Stand-in for the Unity engine: the clips an audio source was told to play, read back in order.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public partial class AudioSource
    {
        public IEnumerable<AudioClip> PlayedClips => playedShots.Select(s => s.clip);
    }
}
