// Stand-in for the Xbox GDK runtime (XGamingRuntime: sign-in, Xbox Live, game saves), which can't
// run here, written from the calls that src/ makes. Each ...Async call queues its completion, and
// XTaskQueueDispatch runs what is queued on the thread that calls it. The console's accounts live in
// memory; game saves live in the folder that the environment variable XGAMESAVE_FOLDER names
// (default: xgamesave under the temp folder), one folder a user and container, one file a blob.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace XGamingRuntime
{
    // A console account: a user handle always stands for the same one.
    public class XUserHandle
    {
        public string Gamertag;
        public ulong Xuid;
        public ulong LocalId;
        public bool SignInIssue;    // XUserGetId asks for the resolve UI until the issue is resolved
        public bool IssueStays;     // the resolve UI fails and leaves the issue
        public bool IdFails;        // XUserGetId fails with an ordinary error
        public Dictionary<string, uint> Achievements = new Dictionary<string, uint>();
        public string Presence;
    }

    public struct XUserLocalId { public ulong value; }
    public class XblContextHandle { public XUserHandle User; }
    public class XRegistrationToken { }
    public enum XUserChangeEvent { SignedInAgain, SignedOut }
    public enum XUserAddOptions { AddDefaultUserSilently, AllowGuests }
    public enum XUserGamertagComponent { Classic }

    public class XblPresenceRichPresenceIds
    {
        public string PresenceId;

        public static int Create(string scid, string presenceId, string[] presenceTokenIds, out XblPresenceRichPresenceIds ids)
        {
            ids = new XblPresenceRichPresenceIds { PresenceId = presenceId };
            return 0;
        }
    }

    public class XGameSaveProviderHandle { public string Folder; }
    public class XGameSaveContainerHandle { public string Folder; }
    public class XGameSaveUpdateHandle { public string Folder; public Dictionary<string, byte[]> Blobs = new Dictionary<string, byte[]>(); }
    public class XGameSaveBlobInfo { public string Name; }
    public class XGameSaveBlob { public XGameSaveBlobInfo Info; public byte[] Data; }

    public static class SDK
    {
        // Stand-in settings; only the example and the tests set them.
        public static string DefaultUser;   // the gamertag signed in silently; null: no default user
        public static string PickerUser;    // the gamertag picked in the account picker; null: it is cancelled
        public static bool RuntimeFails;    // XGameRuntimeInitialize fails
        public static bool SaveProviderFails;   // XGameSaveInitializeProviderAsync fails

        const int E_FAIL = unchecked((int)0x80004005);
        const int E_ABORT = unchecked((int)0x80004004);
        const int E_ACCESSDENIED = unchecked((int)0x80070005);
        const int E_GAMEUSER_NO_DEFAULT_USER = unchecked((int)0x89245106);
        const int E_GAMEUSER_RESOLVE_USER_ISSUE_REQUIRED = unchecked((int)0x89245102);

        static readonly Queue<Action> tasks = new Queue<Action>();
        static readonly Dictionary<string, XUserHandle> accounts = new Dictionary<string, XUserHandle>();
        static readonly List<Action<XUserLocalId, XUserChangeEvent>> changeHandlers = new List<Action<XUserLocalId, XUserChangeEvent>>();

        // The console's account for a gamertag, made on first use. Its xuid is worked out from the
        // gamertag, so it stays the same from one start to the next, and so does its storage.
        public static XUserHandle Account(string gamertag)
        {
            lock (accounts)
            {
                if (!accounts.TryGetValue(gamertag, out var user))
                {
                    ulong xuid = 2533274790395904;
                    foreach (char c in gamertag)
                        xuid = xuid * 31 + c;
                    accounts[gamertag] = user = new XUserHandle { Gamertag = gamertag, Xuid = xuid, LocalId = (ulong)accounts.Count + 1 };
                }
                return user;
            }
        }

        // The account signs out; the change event reaches the registered handlers through the task queue.
        public static void SignOut(string gamertag)
        {
            var localId = new XUserLocalId { value = Account(gamertag).LocalId };
            Queue(() =>
            {
                lock (changeHandlers)
                    foreach (var handler in changeHandlers)
                        handler(localId, XUserChangeEvent.SignedOut);
            });
        }

        // For the tests: a console with no accounts, tasks, handlers or settings.
        public static void Reset()
        {
            lock (tasks) tasks.Clear();
            lock (accounts) accounts.Clear();
            lock (changeHandlers) changeHandlers.Clear();
            DefaultUser = PickerUser = null;
            RuntimeFails = SaveProviderFails = false;
        }

        static void Queue(Action task)
        {
            lock (tasks) tasks.Enqueue(task);
        }

        public static int XGameRuntimeInitialize() => RuntimeFails ? E_FAIL : 0;

        public static bool XTaskQueueDispatch(uint timeoutInMs)
        {
            Action[] ready;
            lock (tasks)
            {
                ready = tasks.ToArray();
                tasks.Clear();
            }
            foreach (var task in ready)
                task();
            return ready.Length > 0;
        }

        public static void XUserAddAsync(XUserAddOptions options, Action<int, XUserHandle> completed)
        {
            bool silently = options == XUserAddOptions.AddDefaultUserSilently;
            string gamertag = silently ? DefaultUser : PickerUser;
            int hr = gamertag != null ? 0 : silently ? E_GAMEUSER_NO_DEFAULT_USER : E_ABORT;
            Queue(() => completed(hr, gamertag == null ? null : Account(gamertag)));
        }

        public static int XUserGetId(XUserHandle user, out ulong xuid)
        {
            int hr = user.IdFails ? E_FAIL : user.SignInIssue ? E_GAMEUSER_RESOLVE_USER_ISSUE_REQUIRED : 0;
            xuid = hr == 0 ? user.Xuid : 0;
            return hr;
        }

        public static void XUserResolveIssueWithUiUtf16Async(XUserHandle user, string url, Action<int> completed)
        {
            Queue(() =>
            {
                user.SignInIssue = user.IssueStays;
                completed(user.IssueStays ? E_ABORT : 0);
            });
        }

        public static int XUserGetLocalId(XUserHandle user, out XUserLocalId localId)
        {
            localId = new XUserLocalId { value = user.LocalId };
            return 0;
        }

        public static int XUserGetGamertag(XUserHandle user, XUserGamertagComponent component, out string gamertag)
        {
            gamertag = user.Gamertag;
            return 0;
        }

        public static int XUserRegisterForChangeEvent(Action<XUserLocalId, XUserChangeEvent> handler, out XRegistrationToken token)
        {
            lock (changeHandlers)
                changeHandlers.Add(handler);
            token = new XRegistrationToken();
            return 0;
        }

        public static void XGameSaveInitializeProviderAsync(XUserHandle user, string scid, bool syncOnDemand, Action<int, XGameSaveProviderHandle> completed)
        {
            string root = Environment.GetEnvironmentVariable("XGAMESAVE_FOLDER") ?? Path.Combine(Path.GetTempPath(), "xgamesave");
            var provider = new XGameSaveProviderHandle { Folder = Path.Combine(root, user.Xuid.ToString()) };
            int hr = SaveProviderFails ? E_FAIL : 0;
            Queue(() => completed(hr, hr == 0 ? provider : null));
        }

        public static int XGameSaveCreateContainer(XGameSaveProviderHandle provider, string name, out XGameSaveContainerHandle container)
        {
            container = new XGameSaveContainerHandle { Folder = Path.Combine(provider.Folder, name) };
            return 0;
        }

        public static int XGameSaveCreateUpdate(XGameSaveContainerHandle container, string displayName, out XGameSaveUpdateHandle update)
        {
            update = new XGameSaveUpdateHandle { Folder = container.Folder };
            return 0;
        }

        public static int XGameSaveSubmitBlobWrite(XGameSaveUpdateHandle update, string blobName, byte[] data)
        {
            update.Blobs[blobName] = data;
            return 0;
        }

        public static int XGameSaveSubmitUpdate(XGameSaveUpdateHandle update)
        {
            Directory.CreateDirectory(update.Folder);
            foreach (var blob in update.Blobs)
                File.WriteAllBytes(Path.Combine(update.Folder, blob.Key), blob.Value);
            return 0;
        }

        public static int XGameSaveEnumerateBlobInfo(XGameSaveContainerHandle container, out XGameSaveBlobInfo[] blobInfo)
        {
            blobInfo = !Directory.Exists(container.Folder) ? new XGameSaveBlobInfo[0] :
                Directory.GetFiles(container.Folder).Select(f => new XGameSaveBlobInfo { Name = Path.GetFileName(f) }).ToArray();
            return 0;
        }

        public static int XGameSaveReadBlobData(XGameSaveContainerHandle container, XGameSaveBlobInfo[] blobInfo, out XGameSaveBlob[] blobs)
        {
            blobs = blobInfo.Select(i => new XGameSaveBlob { Info = i, Data = File.ReadAllBytes(Path.Combine(container.Folder, i.Name)) }).ToArray();
            return 0;
        }

        // The handles hold nothing open here: closing one only ends its use.
        public static void XGameSaveCloseUpdateHandle(XGameSaveUpdateHandle update) { }
        public static void XGameSaveCloseContainer(XGameSaveContainerHandle container) { }
        public static void XGameSaveCloseProvider(XGameSaveProviderHandle provider) { }

        public static class XBL
        {
            public static int XblInitialize(string scid) => 0;

            public static int XblContextCreateHandle(XUserHandle user, out XblContextHandle context)
            {
                context = new XblContextHandle { User = user };
                return 0;
            }

            // The service takes progress for the context's own user only, and never lowers it.
            public static void XblAchievementsUpdateAchievementAsync(XblContextHandle context, ulong xuid, string achievementId, uint percentComplete, Action<int> completed)
            {
                Queue(() =>
                {
                    if (xuid != context.User.Xuid)
                    {
                        completed(E_ACCESSDENIED);
                        return;
                    }
                    var achievements = context.User.Achievements;
                    achievements.TryGetValue(achievementId, out uint progress);
                    achievements[achievementId] = Math.Max(progress, percentComplete);
                    completed(0);
                });
            }

            public static void XblPresenceSetPresenceAsync(XblContextHandle context, bool isUserActiveInTitle, XblPresenceRichPresenceIds ids, Action<int> completed)
            {
                Queue(() =>
                {
                    context.User.Presence = ids.PresenceId;
                    completed(0);
                });
            }
        }
    }
}
