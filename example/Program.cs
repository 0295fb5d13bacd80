// Does Unity's part: creates GameCoreManager as the engine does, calls its Update once a frame, and
// makes the game's calls. Usage: GAMERTAG [KEY [JSON]]
using System;
using System.Threading;
using Elmetra;
using UnityEngine;
using XGamingRuntime;

if (args.Length == 0)
{
    Console.WriteLine("usage: dotnet run --project example -- GAMERTAG [KEY [JSON]]");
    return 2;
}
SDK.DefaultUser = args[0];

var manager = new GameObject().AddComponent<GameCoreManager>();
IPlatformManager platform = manager;
void Frame()
{
    manager.Update();
    Thread.Sleep(16);
}

while (!platform.SaveDataIsInitialized())
    Frame();
Console.WriteLine("Signed in as " + platform.GetProfileName());
if (args.Length > 1)
    Console.WriteLine(args[1] + " = " + (platform.LoadJsonData(args[1], false, null) ?? "null"));

platform.UnlockAchievement(new ElmetraAchievement { GDK = true, GDKId = "1" });
manager.UserManager.UpdatePresenceData(GameCoreUserManager.EPresence.MainMenu);
for (int i = 0; i < 30; i++)    // half a second, for their answers
    Frame();

if (args.Length > 2)
{
    platform.SaveJsonData(args[1], args[2], false, null);
    platform.EndSaveProcess();
    while (!platform.SaveProcessEnded())
        Frame();
    Console.WriteLine("Saved " + args[1]);
}

// The dispatch thread runs until the process ends, as it does when the engine quits.
Environment.Exit(0);
return 0;
