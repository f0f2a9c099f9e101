// Stand-in for Unity's LayerMask: only the members the game calls.
using System;

namespace UnityEngine
{
    /// <summary>A bit mask of the 32 layers, convertible to and from int.</summary>
    [Serializable]
    public struct LayerMask
    {
        int m_Mask;

        public int value { get => m_Mask; set => m_Mask = value; }

        static readonly string[] BuiltinNames = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };

        /// <summary>Name of the layer: the built-in layers have names, the others are empty.</summary>
        public static string LayerToName(int layer) => layer >= 0 && layer < BuiltinNames.Length ? BuiltinNames[layer] : "";

        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };
    }
}
