// Stand-in of Unity's scene manager (UnityEngine.SceneManagement): the host changes scene.
using System;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name;
    }

    public static class SceneManager
    {
        private static Scene active;
        public static event Action<Scene, Scene>? activeSceneChanged;

        /// <summary>
        /// Switches at once; Unity loads the scene next frame.
        /// </summary>
        public static void LoadScene(string sceneName)
        {
            Scene previous = active;
            active = new Scene { name = sceneName };
            activeSceneChanged?.Invoke(previous, active);
        }
    }
}
