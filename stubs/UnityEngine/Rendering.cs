// Stand-in for Unity's UnityEngine.Rendering namespace, which TextureGreyer.cs imports; nothing in
// it is called, so it holds no public type.
namespace UnityEngine.Rendering
{
    internal static class Placeholder { }
}
