// Stand-in for the engine's UnityEngine.Rendering enums: shadow casting and mesh index width.
namespace UnityEngine.Rendering;

public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }

public enum IndexFormat { UInt16, UInt32 }
