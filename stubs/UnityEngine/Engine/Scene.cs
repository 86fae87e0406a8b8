// Stand-in for UnityEngine.SceneManagement: the scene types the code names.
namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene { }

    public static class SceneManager { }
}
