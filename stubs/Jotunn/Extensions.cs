// Stand-in for Jotunn's extension methods (not the real Jotunn): the namespace, with one helper.
using UnityEngine;

namespace Jotunn.Extensions
{
    public static class GameObjectExtensions
    {
        public static T GetOrAddComponent<T>(this GameObject gameObject) where T : Component
        {
            Component existing = gameObject.GetComponent<T>();
            return existing != null ? (T)existing : gameObject.AddComponent<T>();
        }
    }
}
