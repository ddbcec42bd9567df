/*
 * Data-only containers marked [Serializable], with public fields and no behaviour, describing
 * cloth nodes, collision capsules and boxes, and rods. Nothing here checks lengths or index
 * ranges, so the caller that consumes the data must ensure the arrays and int fields are
 * consistent.
 */
using System;

namespace ShivMod.Survivors.Shiv.Components
{
    [Serializable]
    public class ShivClothNode
    {
        public string name;
        public string anchor;
        public int bone;
        public int goalParent;
        public int softParent;
        public int skelParent;
        public int child;
        /// <summary>
        /// The @ prefix lets the C# keyword static serve as a field name.
        /// </summary>
        public bool @static;
        public float gravity;
        public float vertexAttraction;
        public float forceAttraction;
        public float damping;
        public float drag;
        public float radius;
        public float softAlpha;
        public float stray;
        public float[] rest;
        public int[] basis;
    }

    [Serializable]
    public class ShivClothCapsule
    {
        public int node;
        public float[] c0;
        public float[] c1;
        public float r0;
        public float r1;
    }

    [Serializable]
    public class ShivClothBox
    {
        public int node;
        public float[] center;
        public float[] axes;
        public float[] half;
    }

    [Serializable]
    public class ShivClothData
    {
        public int version;
        public int portBones;
        public int iterations;
        public float airDrag;
        public string[] extraBones;
        public ShivClothNode[] nodes;
        /// <summary>
        /// Rods are stored as parallel arrays. Entry i of each rod array describes the same rod, so
        /// all five arrays must have matching lengths.
        /// </summary>
        public int[] rodA;
        public int[] rodB;
        public float[] rodMin;
        public float[] rodMax;
        public float[] rodWeight0;
        public ShivClothCapsule[] capsules;
        public ShivClothBox[] boxes;
    }
}
