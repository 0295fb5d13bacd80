using System;
using System.IO;
using System.Threading;
using Elmetra;
using UnityEngine;
using UnityEngine.SceneManagement;
using XGamingRuntime;
using Xunit;

// The stand-ins' state is static: one test at a time (one class), each from a clean console.
public class GameCoreTests
{
    /// <summary>
    /// Receives everything written to the console once the constructor redirects it, so Logged can
    /// search the manager's log lines.
    /// </summary>
    readonly StringWriter log = new StringWriter();
    /// <summary>
    /// A new empty folder for each test, so a test sees only its own saves and an empty folder
    /// means nothing was written.
    /// </summary>
    readonly string folder = Directory.CreateTempSubdirectory().FullName;

    public GameCoreTests()
    {
        // Clears accounts, queued tasks, change handlers and settings left by an earlier test.
        SDK.Reset();
        SceneManager.LastLoadedScene = -1;
        // XGameSaveInitializeProviderAsync reads this variable on every call, so saves made after
        // this point go under this test's folder.
        Environment.SetEnvironmentVariable("XGAMESAVE_FOLDER", folder);
        Console.SetOut(log);
    }

    // Unity's part: create the component, then run frames until the condition holds.
    static GameCoreManager Start() => new GameObject().AddComponent<GameCoreManager>();

    static void RunUntil(GameCoreManager manager, Func<bool> condition)
    {
        // Checks the condition before each frame, so nothing runs if it already holds. The cap of
        // 300 frames at 16 ms each is about 4.8 s, after which the assertion below fails.
        for (int frame = 0; frame < 300 && !condition(); frame++)
        {
            manager.Update();
            Thread.Sleep(16);
        }
        Assert.True(condition());
    }

    bool Logged(string text)
    {
        lock (Console.Out)
            return log.ToString().Contains(text);
    }

    static GameCoreManager SignedIn(string gamertag)
    {
        // Must be set before Start, because XUserAddAsync reads DefaultUser when it is called.
        SDK.DefaultUser = gamertag;
        var manager = Start();
        RunUntil(manager, manager.SaveDataIsInitialized);
        return manager;
    }

    [Fact]
    public void StartSignsInTheDefaultUserAndLoadsSaveData()
    {
        var manager = SignedIn("Ada");

        Assert.True(manager.IsInitialized());
        Assert.Equal("Ada", manager.GetProfileName());
    }

    [Fact]
    public void RuntimeFailingToInitialiseLogsAndLeavesNoManagers()
    {
        SDK.RuntimeFails = true;
        var manager = Start();
        manager.Update();

        // -2147467259 is E_FAIL (0x80004005) read as a signed int, which is what
        // XGameRuntimeInitialize returns when RuntimeFails is set.
        Assert.True(Logged("Error initialising the gaming runtime, hresult: -2147467259"));
        Assert.Null(manager.UserManager);
        Assert.Null(manager.SaveManager);
    }

    [Fact]
    public void SavedDataIsLoadedBackByAFreshStart()
    {
        var manager = SignedIn("Ada");
        manager.SaveJsonData("progress", "{\"level\":2}", false, null);
        SDK.SaveProviderFails = true;   // this save fails; the next one writes the data as it is then
        manager.EndSaveProcess();
        RunUntil(manager, manager.SaveProcessEnded);
        SDK.SaveProviderFails = false;
        manager.SaveJsonData("progress", "{\"level\":3}", false, null);
        manager.SaveJsonData("progress", "{\"meta\":1}", true, null);
        manager.EndSaveProcess();
        RunUntil(manager, manager.SaveProcessEnded);

        // Reset forgets the accounts but not the files. Account recomputes the same xuid from
        // "Ada", so the fresh start reads the same folder.
        SDK.Reset();
        var fresh = SignedIn("Ada");
        Assert.Equal("{\"level\":3}", fresh.LoadJsonData("progress", false, null));
        Assert.Equal("{\"meta\":1}", fresh.LoadJsonData("progress", true, null));
        Assert.Null(fresh.LoadJsonData("settings", false, null));

        // A load that fails is not shown as loaded. Tasks run in order, so once the save that
        // follows it has ended, the load has too.
        SDK.SaveProviderFails = true;
        var failed = Start();
        RunUntil(failed, () => failed.GetProfileName() != null);
        failed.EndSaveProcess();
        RunUntil(failed, failed.SaveProcessEnded);
        Assert.False(failed.SaveDataIsInitialized());
    }

    [Fact]
    public void WhenTheDefaultUserCantSignInThePickerDoesAndSwitchUserSignsInAnother()
    {
        // These cases reach the picker: no default user, a default user whose id fails, and a
        // default user whose sign-in issue stays unresolved. In each case the picker signs in Bea.
        SDK.Account("Ada").IdFails = true;
        SDK.Account("Cy").SignInIssue = SDK.Account("Cy").IssueStays = true;
        SDK.PickerUser = "Bea";
        GameCoreManager manager = null;
        foreach (var defaultUser in new[] { null, "Ada", "Cy" })
        {
            SDK.DefaultUser = defaultUser;
            manager = Start();
            RunUntil(manager, manager.SaveDataIsInitialized);
            Assert.Equal("Bea", manager.GetProfileName());
        }

        manager.SaveJsonData("progress", "{}", false, null);
        SDK.PickerUser = "Dee";
        manager.UserManager.SwitchUser();
        RunUntil(manager, () => manager.GetProfileName() == "Dee" && manager.SaveDataIsInitialized());
        // The test expects scene 0 to be loaded, and Dee has a different xuid and so a different
        // save folder, which is why "progress" comes back null.
        Assert.Equal(0, SceneManager.LastLoadedScene);
        Assert.Null(manager.LoadJsonData("progress", false, null));
    }

    [Fact]
    public void PickerSigningNobodyInSavesNothingAndCanBeTriedAgain()
    {
        var manager = Start();
        // PickerUser is null here, so XUserAddAsync completes with E_ABORT.
        RunUntil(manager, () => Logged("AddUserWithUI result => UnknownError"));

        Assert.Null(manager.GetProfileName());
        Assert.False(manager.SaveDataIsInitialized());

        manager.SaveJsonData("progress", "{}", false, null);
        manager.EndSaveProcess();
        Assert.True(manager.SaveProcessEnded());
        // Nothing is written because no save provider was ever set up.
        Assert.Empty(Directory.GetFileSystemEntries(folder));

        // A picked account whose id fails signs nobody in either, and the picker can be tried again.
        SDK.Account("Ada").IdFails = true;
        SDK.PickerUser = "Ada";
        bool tried = false;
        manager.UserManager.AddUserWithUI(result => tried = true);
        RunUntil(manager, () => tried);
        SDK.PickerUser = "Bea";
        manager.UserManager.AddUser();
        RunUntil(manager, () => manager.GetProfileName() == "Bea");
    }

    [Fact]
    public void SignInIssueIsResolvedAndSignInGoesOn()
    {
        SDK.Account("Ada").SignInIssue = true;
        // XUserGetId first reports that the issue must be resolved. Because IssueStays is false,
        // the queued resolve clears SignInIssue and the ID can then be read.
        var manager = SignedIn("Ada");

        Assert.Equal("Ada", manager.GetProfileName());
        Assert.False(SDK.Account("Ada").SignInIssue);
    }

    [Fact]
    public void OurUserSigningOutReloadsAndReboots()
    {
        var manager = SignedIn("Ada");
        manager.SaveJsonData("progress", "{}", false, null);
        bool changed = false;
        manager.UserManager.UsersChanged += (sender, args) => changed = true;

        // The sign-out event is only queued here; handlers run when a later Update dispatches it.
        SDK.SignOut("Ada");
        RunUntil(manager, () => SceneManager.LastLoadedScene == 0);

        Assert.True(changed);
        Assert.Null(manager.GetProfileName());
        Assert.Null(manager.LoadJsonData("progress", false, null));
        manager.UserManager.UpdatePresenceData(GameCoreUserManager.EPresence.MainMenu);   // nobody to set it for
    }

    [Fact]
    public void AnotherAccountSigningOutKeepsOurUser()
    {
        var manager = SignedIn("Ada");
        bool changed = false;
        manager.UserManager.UsersChanged += (sender, args) => changed = true;

        // Bea is created here with LocalId 2, while Ada has 1, so the event carries a local id
        // that is not Ada's.
        SDK.SignOut("Bea");
        RunUntil(manager, () => changed);

        Assert.Equal("Ada", manager.GetProfileName());
        Assert.Equal(-1, SceneManager.LastLoadedScene);
    }

    [Fact]
    public void OnlyGDKAchievementsAreUnlocked()
    {
        SDK.DefaultUser = "Ada";
        var manager = Start();
        // This unlock is requested before sign-in completes; only achievement "1" is checked
        // below.
        manager.UnlockAchievement(new ElmetraAchievement { GDK = true, GDKId = "3" });   // before sign-in ends
        RunUntil(manager, manager.SaveDataIsInitialized);
        manager.UnlockAchievement(new ElmetraAchievement { GDK = false, GDKId = "2" });
        manager.UnlockAchievement(new ElmetraAchievement { GDK = true, GDKId = "1" });

        var achievements = SDK.Account("Ada").Achievements;
        RunUntil(manager, () => Logged("XblAchievementsUpdateAchievementAsync HRESULT:  0x00000000"));
        Assert.Equal(100u, achievements["1"]);
        Assert.False(achievements.ContainsKey("2"));
    }

    [Fact]
    public void PresenceIsSetForTheSignedInUser()
    {
        var manager = SignedIn("Ada");
        manager.UserManager.UpdatePresenceData(GameCoreUserManager.EPresence.MainMenu);

        RunUntil(manager, () => Logged("XblPresenceSetPresenceAsync result = 0"));
        Assert.Equal("MainMenu", SDK.Account("Ada").Presence);
    }
}
