namespace Elmetra
{
    // How the game calls its platform layer; GameCoreManager is the Xbox one.
    public interface IPlatformManager
    {
        bool IsInitialized();
        void Initialize();
        bool SaveDataIsInitialized();
        bool CanStartSaveProcess();
        void StartSaveProcess();
        bool ReadyToSave();
        void EndSaveProcess();
        bool SaveProcessEnded();
        void SaveJsonData(string key, string json, bool meta, string profileId);
        string LoadJsonData(string key, bool meta, string profileId);
        void DeleteProfile(string profileId);
        string GetProfileName();
        void UnlockAchievement(ElmetraAchievement achievement);
        bool AutoStartRequested();
        void AutoStartDone();
        bool AllowCheckGamepadDisconnection();
        IUserEngagementManager GetUserEngagementManager();
        IProgressManager GetProgressManager();
        IFastLoadingManager GetFastLoadingManager();
    }

    // The services that a platform manager hands out; the Lazy ones are those of a platform that
    // offers nothing of its own for them.
    public interface IUserEngagementManager {}
    public interface IProgressManager {}
    public interface IFastLoadingManager {}

    public class LazyUserEngagementManager : IUserEngagementManager {}
    public class LazyProgressManager : IProgressManager {}
    public class LazyFastLoadingManager : IFastLoadingManager {}
}
