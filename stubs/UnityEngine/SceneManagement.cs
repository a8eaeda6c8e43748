// Stand-in for Unity's UnityEngine.SceneManagement: the game imports the namespace; there is one scene and nothing loads another.
namespace UnityEngine.SceneManagement
{
    public static class SceneManager { }
}
