using System.Collections.Generic;
using UnityEngine;

namespace ImmersiveMusic.UnityLayer
{
    // What the chooser thinks of one spot.
    public struct Evaluation
    {
        public float Occlusion;   // 0 in the open .. 1 buried against something
        public float OnScreen;
        public float Crosshair;
        public float Distance;
        public Rect Viewport;
        public bool Behind;
    }

    // Where the words go: a spot in the world and the sheet it sits on.
    public struct Placement
    {
        /// <summary>
        /// default(Placement) has Valid false, so a placement never filled in reads as none.
        /// </summary>
        public bool Valid;
        public bool Surface;   // the words sit on a sheet of something else's; false is a card afloat
        public Vector3 Position;
        public Vector3 Normal;
        public Quaternion Rotation;
        public float Distance;        // from the camera
        public float WorldLineHeight; // how tall one sung line of words is, in metres
        public Rect Viewport;
        public float Score;
        public float Occlusion;
        public float Overhang;
        public string Why;
    }

    // What the words are told about the world, whichever game plays them.
    public interface ILyricWorld
    {
        Camera Camera { get; }
        int ObstacleMask { get; }       // what the words may not be pushed into
        bool Climbing { get; }
        void CollectAvoid(List<Rect> hud, List<Rect> people);       // things on screen the words must not cover
        void CollectBodies(List<LyricText.Capsule> bodies);          // the people the words are standing in
    }
}
