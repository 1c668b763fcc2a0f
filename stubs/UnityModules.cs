// Stand-in for Unity's SceneManagement, Events, UI, EventSystems and Unity.Collections: the called members.
using System;

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        // No scene assets here: loading a scene empties it, and the caller builds it.
        public static void LoadScene(string sceneName) => PlayerLoop.Clear();
    }
}

namespace Unity.Collections
{
    public enum Allocator { Temp = 2 }

    public struct NativeArray<T> : IDisposable where T : struct
    {
        internal T[] array;
        public NativeArray(int length, Allocator allocator) { array = new T[length]; }
        public int Length => array.Length;
        public void Dispose() { array = null; }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private UnityAction calls;
        public void AddListener(UnityAction call) => calls += call;
        public void Invoke() => calls?.Invoke();
    }
}

namespace UnityEngine.UI
{
    public class Button : MonoBehaviour
    {
        public Events.UnityEvent onClick { get; } = new Events.UnityEvent();
    }
}

namespace UnityEngine.EventSystems
{
    public interface IPointerClickHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }

    public class PointerEventData
    {
        public Vector2 position { get; set; }
    }
}
