using System.Collections.Generic;
using System.Text;

#if UNITY_GAMECORE

using XGamingRuntime;
using static XGamingRuntime.SDK;
#endif // UNITY_GAMECORE

using UnityEngine;

namespace Elmetra
{
    public class GameCoreSaveManager
    {
        const string containerName = "MetalSlugTactics";
        Dictionary<string, string> datas = new Dictionary<string, string>();

        public bool                 IsDataLoaded;
        public UnityEngine.Events.UnityAction DataLoaded;

        private readonly object     datasLock = new object();
        private bool                _isSaving = false;
        private readonly object     _isSavingLock = new object();

        private Queue<Dictionary<string, byte[]>>   _saveQueue          = new Queue<Dictionary<string, byte[]>>();
        private readonly object                     _saveQueueLock      = new object();

        private GameCoreManager gameCoreManager;

        const string _userDataPrefix    = "user_";

        public GameCoreSaveManager(GameCoreManager manager)
        {
            gameCoreManager = manager;
        }

        private string FullKey(string key, bool meta)
        {
            if (meta)
                return key;
            return _userDataPrefix+key;
        }

        public bool TryGetData(string key, bool meta, out string json)
        {
            string full = FullKey(key, meta);
            lock(datasLock)
                return datas.TryGetValue(full, out json);
        }

        public void SetData(string key, bool meta, string json)
        {
            string full = FullKey(key, meta);
            lock(datasLock)
                datas[full] = json;
        }
        
        public bool IsSaving()
        {
            lock(_isSavingLock)
                return _isSaving;
        }

        public void Save()
        {
            Debug.Log("GDK SAVE");
            var usrData = gameCoreManager.UserManager.GetUserData();
            if (usrData == null)
                return;

            lock(_isSavingLock)
                _isSaving = true;

            lock(_saveQueueLock)
            {
                var blobs = new Dictionary<string, byte[]>();
                lock(datasLock)
                {
                    foreach (var item in datas)
                    {
                        blobs.Add(item.Key, Encoding.UTF8.GetBytes(item.Value));
                    }
                }
                _saveQueue.Enqueue(blobs);
            }
        
            #if UNITY_GAMECORE
            XGameSaveInitializeProviderAsync(usrData.userHandle, GameCoreManager.SCID, false, SaveInitializeCompleted);
            #endif // UNITY_GAMECORE
        }

        private void SaveInitializeCompleted(int hr, XGameSaveProviderHandle saveProviderHandle)
        {
            Debug.Log("GDK SAVE INITIALIZE COMPLETED");
            #if UNITY_GAMECORE
            if (hr == 0)
            {
                SDK.XGameSaveCreateContainer(saveProviderHandle, containerName, out var containerHandle);
                SDK.XGameSaveCreateUpdate(containerHandle, containerName, out var updateHandle);
                lock(_saveQueueLock)
                {
                    var blobs = _saveQueue.Dequeue();
                    foreach (var item in blobs)
                    {
                        SDK.XGameSaveSubmitBlobWrite(updateHandle, item.Key, item.Value);
                    }
                }
                    

                SDK.XGameSaveSubmitUpdate(updateHandle);
                SDK.XGameSaveCloseUpdateHandle(updateHandle);
                SDK.XGameSaveCloseContainer(containerHandle);
                SDK.XGameSaveCloseProvider(saveProviderHandle);
            }
            else
            {
                Debug.LogErrorFormat("XGameSaveInitializeProvider returned {0:X8}", hr);
                lock(_saveQueueLock)
                    _saveQueue.Dequeue();
            }
            #endif // UNITY_GAMECORE

            lock(_isSavingLock)
                _isSaving = false;     

            Debug.Log("GDK SAVE COMPLETED");
        }

        public void Load()
        {
            Debug.Log("GDK LOAD");

            IsDataLoaded = false;
            lock(datasLock)
                datas.Clear();

            var usrData = gameCoreManager.UserManager.GetUserData();
            if (usrData == null)
                return;

            #if UNITY_GAMECORE
            XGameSaveInitializeProviderAsync(usrData.userHandle, GameCoreManager.SCID, false, LoadInitializeCompleted);
            #endif // UNITY_GAMECORE
        }

        private void LoadInitializeCompleted(int hr, XGameSaveProviderHandle saveProviderHandle)
        {
            Debug.Log("GDK LOAD INITIALIZE COMPLETED");

            #if UNITY_GAMECORE
            if (hr == 0)
            {
                SDK.XGameSaveCreateContainer(saveProviderHandle, containerName, out var containerHandle);
                SDK.XGameSaveEnumerateBlobInfo(containerHandle, out var blobInfo);

                Debug.LogFormat("Got {0} blobs:", blobInfo.Length);

                if(blobInfo.Length > 0)
                {
                    SDK.XGameSaveReadBlobData(containerHandle, blobInfo, out var blobs);

                    lock(datasLock)
                    {
                        for (int i = 0; i < blobInfo.Length; i++)
                        {
                            var blob = blobs[i];
                            datas[blob.Info.Name] = Encoding.UTF8.GetString(blob.Data);
                        }
                    }
                }
    
                SDK.XGameSaveCloseContainer(containerHandle);
                SDK.XGameSaveCloseProvider(saveProviderHandle);
            }
            else
            {
                Debug.LogErrorFormat("XGameSaveInitializeProvider returned {0:X8}", hr);
                return;
            }
            #endif // UNITY_GAMECORE

            Debug.Log("GDK LOAD COMPLETED");

            IsDataLoaded = true;
            DataLoaded?.Invoke();
        }
    }
}
