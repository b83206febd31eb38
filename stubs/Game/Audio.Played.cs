// Stand-in for 7 Days to Die: the sounds that the sound manager was asked to play, read back in order.
using System.Collections.Generic;

namespace Audio
{
    public partial class Manager
    {
        public static IReadOnlyList<Handle> PlayedSounds => played;
    }
}
