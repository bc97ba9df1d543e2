/*
 * Two enums: the repeat modes and the player's playback states.
 */
using System.Collections.Generic;

namespace ImmersiveMusic.UnityLayer
{
    public enum RepeatMode { List, One, Shuffle, Order }
    public enum PlayState { Stopped, Loading, Playing, Paused, Error }
}
