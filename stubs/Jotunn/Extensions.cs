// Stand-in for Jotunn's extension methods (not the real Jotunn): only the namespace, which the
// plug-in imports; none of its helpers is called.
namespace Jotunn.Extensions
{
    public static class GameObjectExtensions { }
}
