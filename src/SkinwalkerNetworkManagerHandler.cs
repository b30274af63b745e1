/*
 * Scene hook the plugin subscribes to SceneManager.sceneLoaded. Loading the game scene makes sure
 * the network manager exists and registers it for the lobby; returning to the main menu tears the
 * lobby state down.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SkinwalkersCompat
{
    internal static class SkinwalkerNetworkManagerHandler
    {
        private const string GAME_SCENE = "SampleSceneRelay";
        private const string MENU_SCENE = "MainMenu";

        public static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (scene.name == GAME_SCENE)
            {
                if (SkinwalkerNetworkManager.Instance == null)
                {
                    var go = new GameObject("SkinwalkerNetworkManager");
                    go.AddComponent<SkinwalkerNetworkManager>();
                    Object.DontDestroyOnLoad(go);
                }
                SkinwalkerNetworkManager.Instance!.InitializeForLobby();
            }
            else if (scene.name == MENU_SCENE)
            {
                SkinwalkerNetworkManager.Instance?.CleanupForMenu();
            }
        }
    }
}
