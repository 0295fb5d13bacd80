/*
 * Starts the gaming runtime and Xbox Live once, pumps the runtime's task queue on a background
 * thread, and then creates the save and user helpers that the platform interface calls forward to.
 * Awake calls Initialize, and the helpers exist only if both runtime calls return 0, so the save,
 * profile and achievement calls need that to have happened. Update drives the user helper each
 * frame. A save is queued by EndSaveProcess and reported finished by SaveProcessEnded.
 */
using System.Threading;
using UnityEngine;
using XGamingRuntime;

namespace Elmetra
{
    public class GameCoreManager : MonoBehaviour, IPlatformManager
    {
        /// <summary>
        /// Service configuration id passed to XblInitialize and also used by the save and presence
        /// code.
        /// </summary>
        public const string SCID = "00000000-0000-0000-0000-00007ca0fc89";

        /// <summary>
        /// Set before the runtime call, so a failed start is not retried by later Initialize calls.
        /// </summary>
        private bool                _initialized = false;
        private Thread              _DispatchJob;
        /// <summary>
        /// Checked by the dispatch loop on each pass; setting it true ends the thread after its
        /// current sleep.
        /// </summary>
        private bool                _StopExecution = false;

        public GameCoreUserManager UserManager {get; private set;}
        public GameCoreSaveManager SaveManager {get; private set;}

        private void Awake()
        {
            // Keeps this object, the owner of the dispatch thread, alive across scene loads.
            DontDestroyOnLoad(this);

            Initialize();
        }

        public bool IsInitialized()
        {
            return _initialized;
        }

        public void Initialize()
        {
            if (_initialized)
                return;
                
            _initialized = true;
        
            int hr = SDK.XGameRuntimeInitialize();
            if (hr == 0)
            {
                _StopExecution = false;
                // Started before XblInitialize so that queued runtime work, such as async
                // completions, keeps being dispatched.
                _DispatchJob = new Thread(DispatchGXDKTaskQueue);
                _DispatchJob.Name = "GXDK Task Queue Dispatch";
                _DispatchJob.Start();
                
                hr = SDK.XBL.XblInitialize(SCID);
                if (hr == 0)
                {
                    InitManagers();
                }
            }

            if (hr != 0)
            {
                Debug.Log("Error initialising the gaming runtime, hresult: "+hr.ToString());
            }
        }

        public void Update()
        {
            if (UserManager != null)
                UserManager.Update();
        }

        private void DispatchGXDKTaskQueue()
        {
            while(!_StopExecution)
            {
                // A timeout of 0 dispatches without waiting; the 32 ms sleep limits polling to
                // about 30 passes a second.
                SDK.XTaskQueueDispatch(0);
                Thread.Sleep(32);
            }
        }

        private void InitManagers()
        {
            // UserManager's constructor starts a sign-in whose end loads save data through
            // SaveManager.
            SaveManager = new GameCoreSaveManager(this);
            UserManager = new GameCoreUserManager(this);
        }

        public bool SaveDataIsInitialized()
        {
            return SaveManager.IsDataLoaded;
        }

        public bool CanStartSaveProcess()
        {
            return true;
        }

        public void StartSaveProcess()
        {

        }

        public bool ReadyToSave()
        {
            return true;
        }

        public void EndSaveProcess()
        {
            // If no user is signed in, Save returns without setting its saving flag, so
            // SaveProcessEnded is true at once.
            SaveManager.Save();
        }

        public bool SaveProcessEnded()
        {
            return !SaveManager.IsSaving();
        }

        public void SaveJsonData(string key, string json, bool meta, string profileId)
        {
            // profileId is not used; keys with meta false are stored with a "user_" prefix.
            SaveManager.SetData(key, meta, json);
        }

        public string LoadJsonData(string key, bool meta, string profileId)
        {
            SaveManager.TryGetData(key, meta, out string s);
            // Null when the key is absent.
            return s;
        }

        public void DeleteProfile(string profileId)
        {

        }

        public string GetProfileName()
        {
            return UserManager.GetUserData()?.userGamertag;
        }

        public void UnlockAchievement(ElmetraAchievement achievement)
        {
            // Achievements without the GDK flag are skipped.
            if (!achievement.GDK)
                return;

            UserManager.UnlockAchievement(achievement.GDKId);
        }

        public bool AutoStartRequested()
        {
            return false;
        }

        public void AutoStartDone()
        {

        }

        public bool AllowCheckGamepadDisconnection()
        {
            return false;
        }

        public IUserEngagementManager GetUserEngagementManager()
        {
            return _userEngagementManager;
        }

        public IProgressManager GetProgressManager()
        {
            return _progressManager;
        }

        public IFastLoadingManager GetFastLoadingManager()
        {
            return _fastLoadingManager;
        }

        LazyUserEngagementManager _userEngagementManager = new ();
        LazyProgressManager _progressManager = new ();
        LazyFastLoadingManager _fastLoadingManager = new ();
    }
}
