using System;
using XGamingRuntime;
using UnityEngine;

#if UNITY_GAMECORE
using static XGamingRuntime.SDK;
#endif // UNITY_GAMECORE

namespace Elmetra
{
    public class GameCoreUserManager
    {

        // this is the main data structure that contains all the information we collect from the initial
        // login on the local user. we pass this structure around for other events like reauthorization
        // and achievement fetching.
        public class UserData
        {
            public XUserHandle      userHandle;
            public XUserLocalId     localId;
            public UInt64           userXUID;
            public string           userGamertag;
            public XblContextHandle context;
            public Guid             SessionId = Guid.NewGuid();
        }
        
        public enum UserOpResult
        {
            Success = 0,
            NoDefaultUser = 1,
            ResolveUserIssueRequired = 2,
            UnclearedVetoes = 3,
            UnknownError = 4
        }

        public enum EPresence
        {
            MainMenu
        }

        public delegate void                AddUserCompletedDelegate(UserOpResult result);
        AddUserCompletedDelegate            currentCompletionDelegate;

        private bool                        dispatchUsersChanged;
        private bool                        reboot;
        private UserData                    userData;
        private State                       state = State.Idle;
        private GameCoreManager gameCoreManager;

        public event EventHandler UsersChanged;

        private enum State
        {
            Initializing,
            GetContext,
            WaitForAddingUser,
            WaitForSwitchingUser,
            GetBasicInfo,
            InitializeNetwork,
            GrabAchievements,
            WaitForNextTask,
            Error,
            Idle,
            End
        }
        
        public GameCoreUserManager(GameCoreManager manager)
        {
            gameCoreManager = manager;   
            #if UNITY_GAMECORE
            XUserRegisterForChangeEvent(onUserChangeEventHandler, out _);
            #endif // UNITY_GAMECORE
            AddUser();
        }
        
        public UserData GetUserData()
        {
            return userData;
        }

        public void UpdatePresenceData(EPresence presence)
        {
            if (userData == null)
                return;

            #if UNITY_GAMECORE
            if (XblPresenceRichPresenceIds.Create(GameCoreManager.SCID, presence.ToString(), null, out var presenceIds) != 0)
            {
                Debug.LogError("Cannot create rich presence ids");
                return;
            }

            SDK.XBL.XblPresenceSetPresenceAsync(
                userData.context, 
                true, 
                presenceIds,
                (result) => 
                {
                    Debug.Log("XblPresenceSetPresenceAsync result = " + result);
                });
            #endif // UNITY_GAMECORE
        }

        public void UnlockAchievement(string achievementId)
        {
            Debug.Log("XblAchievementsUpdateAchievementAsync "+achievementId);
            if (userData == null)
                return;

            #if UNITY_GAMECORE
            SDK.XBL.XblAchievementsUpdateAchievementAsync(
                userData.context,
                userData.userXUID,
                achievementId,
                100,
                UnlockAchievementCompletedEventHandler);
            #endif                    
        }

        private void UnlockAchievementCompletedEventHandler(int hresult)
        {
            Debug.Log("XblAchievementsUpdateAchievementAsync HRESULT:  0x" + hresult.ToString("X8"));
        }


        public void Update()
        {
            if (dispatchUsersChanged)
            {
                UsersChanged?.Invoke(this, null);
                dispatchUsersChanged = false;
            }

            if (reboot)
            {
                gameCoreManager.SaveManager.Load();
                RebootManager.Instance.Reboot();
                reboot = false;
            }


            switch (state)
            {
                case State.GetContext:
                    getUserContext();
                    break;
                case State.GetBasicInfo:
                    getBasicInfo();
                    break;
    
                case State.Error:
                    state = State.Idle;
                    currentCompletionDelegate?.Invoke(UserOpResult.UnknownError);
                    currentCompletionDelegate = null;
                    break;
                case State.End:
                    endAddingUser();
                    break;
            }
        }

        private void endAddingUser()
        {
            var oldUserData = userData;
            userData = currentUserData;
            currentCompletionDelegate?.Invoke(UserOpResult.Success);
            currentCompletionDelegate = null;

            UsersChanged?.Invoke(this, null);

            gameCoreManager.SaveManager.Load();

            if (oldUserData != null &&
                oldUserData.localId.value != currentUserData.localId.value)
            {//load and reboot with the new user data
                RebootManager.Instance.Reboot();
            }

            state = State.Idle;
        }

        public void AddUser()
        {
            var _ = AddDefaultUserSilently((result) =>
            {
                Debug.Log("AddDefaultUserSilently result => " + result );

                if (result != UserOpResult.Success)
                {
                    AddUserWithUI((resultUI) =>
                    {
                        Debug.Log("AddUserWithUI result => " + resultUI );
                    });
                }
            });
        }


        public void SwitchUser()
        {
            if (state != State.Idle)
                return;

            Debug.Log("SwitchUser");
            state = State.WaitForSwitchingUser;

            #if UNITY_GAMECORE
            XUserAddAsync(XUserAddOptions.AllowGuests, (hresult, userHandle) =>
            {
                state = State.Idle;

                if( hresult == 0 && userHandle != null)
                {
                    Debug.Log("SwitchUser complete " + hresult + " user handle " + userHandle.GetHashCode());
                    currentUserData = new UserData();
                    if (getUserId(userHandle) == UserOpResult.Success)
                        state = State.GetContext;
                }
                else
                {
                    Debug.Log("Got empty user handle back from SwitchUser.");
                }
            });
            #endif // UNITY_GAMECORE
        }

        UserData currentUserData;

        public bool AddDefaultUserSilently(AddUserCompletedDelegate completionDelegate)
        {
            const int E_GAMEUSER_NO_DEFAULT_USER = unchecked((int)0x89245106);

            if (state != State.Idle)
                return false;

            state = State.WaitForAddingUser;
            currentUserData = new UserData();

            currentCompletionDelegate = completionDelegate;

            #if UNITY_GAMECORE
            XUserAddAsync(XUserAddOptions.AddDefaultUserSilently, (hresult, userHandle) =>
            {
                UserOpResult result = UserOpResult.Success;
                if( hresult == 0 && userHandle != null)
                {
                    Debug.Log("AddUser complete " + hresult + " user handle " + userHandle.GetHashCode());
                    result = getUserId(userHandle);
                    if (result == UserOpResult.ResolveUserIssueRequired)
                    {
                        ResolveSigninIssueWithUI(userHandle, currentCompletionDelegate);
                        return;
                    }

                    if(result != UserOpResult.Success)
                    {
                        state = State.Idle;
                        currentCompletionDelegate?.Invoke(result);
                        return;
                    }

                    state = State.GetContext;
                }
                else if( hresult == E_GAMEUSER_NO_DEFAULT_USER)
                {
                    //silent fail, tell the UI to ask the user
                    state = State.Idle;
                    currentCompletionDelegate?.Invoke(UserOpResult.NoDefaultUser);
                }
                else
                {
                    state = State.Idle;
                    currentCompletionDelegate?.Invoke(UserOpResult.UnknownError);
                }
            });
            #endif // UNITY_GAMECORE
            
            return true;  
        }

        public bool AddUserWithUI(AddUserCompletedDelegate completionDelegate)
        {
            if (state != State.Idle)
                return false;

            state = State.WaitForAddingUser;

            currentUserData = new UserData();
            Debug.Log("AddUserWithUI");
            currentCompletionDelegate = completionDelegate;
            #if UNITY_GAMECORE
            XUserAddAsync(XUserAddOptions.AllowGuests, (hresult, userHandle) =>
            {

                if ( hresult == 0 && userHandle != null )
                {
                    Debug.Log("AddUserWithUI complete " + hresult + " user handle " + userHandle.GetHashCode());

                    UserOpResult result = getUserId(userHandle);
                    if( result == UserOpResult.ResolveUserIssueRequired )
                    {
                        ResolveSigninIssueWithUI(userHandle, currentCompletionDelegate );
                        return;
                    }
                    else if(result != UserOpResult.Success)
                    {
                        state = State.Idle;
                        currentCompletionDelegate?.Invoke(result);
                        return;
                    }

                    state = State.GetContext;
                }
                else if( userHandle != null )
                {
                    ResolveSigninIssueWithUI(userHandle, currentCompletionDelegate );
                }
                else
                {
                    Debug.Log("Got empty user handle back from AddUserWithUI.");
                    state = State.Idle;
                    currentCompletionDelegate?.Invoke(UserOpResult.UnknownError);
                }
            });
            #endif // UNITY_GAMECORE

            return true;
        }

        private void ResolveSigninIssueWithUI(XUserHandle userHandle, AddUserCompletedDelegate completionDelegate)
        {
            #if UNITY_GAMECORE
            SDK.XUserResolveIssueWithUiUtf16Async(
                userHandle, 
                null,
                (resolveHResult) =>
                {
                    if ( resolveHResult == 0 )
                    {
                        getUserId(userHandle);
                        state = State.GetContext;
                    }
                    else
                    {
                        state = State.Idle;
                        completionDelegate?.Invoke(UserOpResult.UnclearedVetoes);
                    }
                });
                #endif // UNITY_GAMECORE
        }

        private UserOpResult getUserId(XUserHandle userHandle)
        {
            const int E_GAMEUSER_RESOLVE_USER_ISSUE_REQUIRED = unchecked((int)0x89245102);

            #if UNITY_GAMECORE
            int hresult = XUserGetId(userHandle, out UInt64 xuid);
            if( hresult == 0 )
            {
                currentUserData.userHandle = userHandle;
                currentUserData.userXUID = xuid;
                return UserOpResult.Success;
            }
            else if(hresult == E_GAMEUSER_RESOLVE_USER_ISSUE_REQUIRED)
            {
                return UserOpResult.ResolveUserIssueRequired;
            }
            #endif // UNITY_GAMECORE

            return UserOpResult.UnknownError;
        }

        private void getUserContext()
        {
            #if UNITY_GAMECORE
            int hresult = SDK.XBL.XblContextCreateHandle(currentUserData.userHandle, out currentUserData.context);
            if (hresult == 0 && currentUserData.context != null)
            {
                state = State.GetBasicInfo;
                Debug.Log("Success XBL and Context");
            }
            else
            {
                Debug.Log("Error creating context");
                state = State.Error;
            }
            #endif // UNITY_GAMECORE
        }

        private void getBasicInfo()
        {
            Debug.Log("Grabbing Gamertag and checking if user is a guest");
            
            #if UNITY_GAMECORE
            int hr = XUserGetGamertag(currentUserData.userHandle, XUserGamertagComponent.Classic, out currentUserData.userGamertag);
            if (hr == 0)
            {
                hr = XUserGetLocalId(currentUserData.userHandle, out currentUserData.localId);

                
                if (userData != null && 
                    userData.localId.value == currentUserData.localId.value)
                {//user didn't change
                    state = State.Error;//so, we don't need to do anything here
                    return;
                }
            }
            else
            {
                Debug.Log("Failed to grab gamertag, hresult: " + hr);
                state = State.Error;
                return;
            }

            if(hr == 0)
            {
                state = State.End;
            }else
            {
                Debug.Log("Failed to grab gamertag and guest status, hresult: " + hr);
                state = State.Error;
            }
            #endif // UNITY_GAMECORE
        }

        private void onUserChangeEventHandler(XUserLocalId userLocalId, XUserChangeEvent eventType)
        {
            //on logout, we requere a reboot
            if (eventType == XUserChangeEvent.SignedOut)
            {
                if (userData == null)
                    return;

                if (userData.localId.value == userLocalId.value)
                {//our user logged out, we need to reboot
                    userData = null;
                    reboot = true;
                }
                    
            }

            //user signed in again, we don't need to notify changes
            if (eventType != XUserChangeEvent.SignedInAgain)
            {//we can't notify in that thread because it then calls
                //a non-thread sage visual system, so we notify in update
                dispatchUsersChanged = true;
            }
        }
    }
}
