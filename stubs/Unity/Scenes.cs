// Stand-in for UnityEngine.SceneManagement (Scene, SceneManager, LoadSceneMode) and UnityEngine.Events.UnityAction:
// one active scene with a name; loading another destroys what is not DontDestroyOnLoad and fires the events.
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    // A handle to a loaded (or once loaded) scene; default(Scene) is not valid.
    public struct Scene
    {
        private readonly int m_Handle;

        internal Scene(int handle) { m_Handle = handle; }

        public int handle => m_Handle;
        public string name => SceneManager.s_Names.TryGetValue(m_Handle, out string n) ? n : null;
        public bool IsValid() => m_Handle != 0;
        public bool isLoaded => m_Handle != 0 && (m_Handle == SceneManager.s_ActiveHandle || m_Handle == SceneManager.s_DontDestroyHandle);

        public GameObject[] GetRootGameObjects()
        {
            var roots = new List<GameObject>();
            foreach (GameObject go in GameObject.s_All)
                if (go.transform.m_Parent == null && go.m_SceneHandle == m_Handle) roots.Add(go);
            return roots.ToArray();
        }

        public static bool operator ==(Scene a, Scene b) => a.m_Handle == b.m_Handle;
        public static bool operator !=(Scene a, Scene b) => a.m_Handle != b.m_Handle;
        public override bool Equals(object other) => other is Scene s && s.m_Handle == m_Handle;
        public override int GetHashCode() => m_Handle;
    }

    public static class SceneManager
    {
        internal const int s_DontDestroyHandle = -1;
        internal static readonly Dictionary<int, string> s_Names = new Dictionary<int, string> { { s_DontDestroyHandle, "DontDestroyOnLoad" } };
        internal static int s_ActiveHandle = NewScene("Untitled");
        private static int s_NextHandle;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene, Scene> activeSceneChanged;

        public static Scene GetActiveScene() => new Scene(s_ActiveHandle);

        // Loads at once: destroys every root object of the active scene (not those kept by DontDestroyOnLoad),
        // makes the new scene active, then fires sceneLoaded and activeSceneChanged.
        public static void LoadScene(string sceneName)
        {
            Scene old = GetActiveScene();
            foreach (GameObject go in old.GetRootGameObjects()) Object.DestroyNow(go);
            s_ActiveHandle = NewScene(sceneName);
            Scene now = GetActiveScene();
            sceneLoaded?.Invoke(now, LoadSceneMode.Single);
            activeSceneChanged?.Invoke(old, now);
        }

        private static int NewScene(string name)
        {
            int handle = ++s_NextHandle;
            s_Names[handle] = name;
            return handle;
        }

        // For UnityHost.Reset: no scenes but a fresh "Untitled" one, and no listeners.
        internal static void CoreReset()
        {
            s_Names.Clear();
            s_Names[s_DontDestroyHandle] = "DontDestroyOnLoad";
            s_ActiveHandle = NewScene("Untitled");
            sceneLoaded = null;
            activeSceneChanged = null;
        }
    }
}
