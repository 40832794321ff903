using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Code.Shared
{
    /// <summary>
    /// Carries this process into the right scene on boot: MenuScene or straight into ClientScene,
    /// optionally with a random live server of the start game picked from the registry.
    /// </summary>
    public class SceneChangingManager : MonoBehaviour
    {
        [SerializeField] private bool _skipMenu = true;
        [SerializeField] private GameType _startGame = GameType.Climber;
        /// <summary>Join a random live server of the start game from the registry instead of the
        /// local default.</summary>
        [SerializeField] private bool _joinNightlyServers;
        static SceneChangingManager Instance;
        public static GameType StartGame { get; private set; } = GameType.Climber;
        /// <summary>Set by <see cref="PickRandomLiveServerOfStartGame"/> at boot.</summary>
        static byte _joinedRemoteServerId;
        public static bool JoinRemoteServers { get; private set; }

        /// <summary>Which server a client should bootstrap into: the picked remote server, or the
        /// directory's server of the start game.</summary>
        public static byte StartServerId => JoinRemoteServers
            ? _joinedRemoteServerId
            : ServerDirectory.IdOf(StartGame);

        void Awake()
        {
            // A duplicate removes only this component, so its GameObject and other components
            // stay.
            if (Instance != null)
            {
                Destroy(this);
                return;
            }

            Instance = this;
            // Copied into statics so the choice outlives this component and can be read from any
            // scene through StartServerId.
            StartGame = _startGame;
            JoinRemoteServers = _joinNightlyServers;

            // Built clients always join remote servers; a dedicated server never does.
            if (ProcessMode.Role == ProcessRole.Client && !Application.isEditor)
                JoinRemoteServers = true;
            else if (ProcessMode.Role == ProcessRole.DedicatedServer)
                JoinRemoteServers = false;

            DontDestroyOnLoad(gameObject);

            if (ProcessMode.Role == ProcessRole.Client && !Application.isEditor)
                ScreenSettings.ApplySaved();

            // Created only by the first instance, so there is one AudioEventManager per process.
            var audioEventManager = new GameObject("AudioEventManager");
            audioEventManager.AddComponent<AudioEventManager>();
        }

        private async void Start()
        {
            if (ProcessMode.Role == ProcessRole.DedicatedServer)
            {
                ServerRegistryClient.StartHeartbeatIfServerEnvConfigured();
                // Polls once per frame until the cache exists and reports ready.
                while (AddressableCache.Instance == null || !AddressableCache.IsReady)
                    await Task.Yield();
                Debug.Log("[S] AddressableCache ready, loading ServerScene");
            }

            var waitForListOfLiveServers = false;
            if (JoinRemoteServers)
                waitForListOfLiveServers = !await PickRandomLiveServerOfStartGame();

            if (waitForListOfLiveServers)
            {
                SwitchToMenuScene();
                return;
            }

            if (_skipMenu)
                SwitchToGameScene();
            else
                SwitchToMenuScene();
        }

        /// Fetches the registry and picks a random live server of <see cref="StartGame"/> - see
        /// <see cref="StartServerId"/> for how the result is read.
        private static async Task<bool> PickRandomLiveServerOfStartGame()
        {
            if (!await ServerRegistryClient.FetchAndApplyAsync(10))
                return false;

            var liveServersOfStartGame = new List<byte>();
            foreach (var serverId in ServerRegistryClient.LiveServerIds)
            {
                if (ServerDirectory.Get(serverId).Game == StartGame)
                    liveServersOfStartGame.Add(serverId);
            }

            if (liveServersOfStartGame.Count == 0)
            {
                Debug.LogError($"No live {StartGame} server in the registry");
                return false;
            }

            // Random.Range with ints excludes the upper bound, so the index is always in range.
            _joinedRemoteServerId = liveServersOfStartGame[UnityEngine.Random.Range(0, liveServersOfStartGame.Count)];
            return true;
        }

        public static void SwitchToMenuScene()
        {
            SwitchToScene("MenuScene");
            // LoadScene in Single mode finishes on a later frame, so the cursor flag is already
            // set when the new scene becomes active.
            CursorLockStateHandler.AddUnlockFlag(CursorUnlockFlag.MainMenu);
        }

        public static void SwitchToGameScene()
        {
            SwitchToScene("ClientScene");
            CursorLockStateHandler.RemoveUnlockFlag(CursorUnlockFlag.MainMenu);
        }

        public static void SwitchToScene(string sceneName) => SceneManager.LoadScene(sceneName, LoadSceneMode.Single);
    }
}
