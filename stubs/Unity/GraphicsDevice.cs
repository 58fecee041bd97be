// Stand-in for the Unity engine: the graphics API that SystemInfo reports (a headless stand-in has none).
namespace UnityEngine.Rendering;

public enum GraphicsDeviceType { Null = 4 }
