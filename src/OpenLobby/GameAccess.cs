/*
 * Wraps private fields and one property setter of game and Photon types behind static helpers that
 * tolerate missing members. Every reflection handle is resolved once in the static initializers; a
 * failed lookup is logged and leaves that handle null. Each helper then checks its handle, and the
 * avatar, manager or view passed in, before touching it, and falls back to a fixed value instead
 * of throwing. The fallbacks differ: most readers report false or null, but IsSpawned and
 * LoadingScreenDone report true. The Can… properties let callers test availability up front.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Landafen.SacrificeBomb;
using Photon.Pun;
using Steamworks.Data;
using static HarmonyLib.AccessTools;

namespace Landafen.OpenLobby;

internal static class GameAccess
{
    /// <summary>
    /// True only when both the death-head and tumble handles resolved, so callers can tell
    /// "unreadable" apart from a real null field.
    /// </summary>
    internal static bool CanCheckHeadAndTumble => avatarDeathHead != null && avatarTumble != null;
    internal static PlayerDeathHead DeathHead(PlayerAvatar avatar) =>
        avatar != null && avatarDeathHead != null ?
            avatarDeathHead(avatar) : null;
    internal static void SetDeathHead(PlayerAvatar avatar, PlayerDeathHead head)
    {
        if (avatar != null && avatarDeathHead != null)
            avatarDeathHead(avatar) = head;
    }

    internal static PlayerTumble Tumble(PlayerAvatar avatar) =>
        avatar != null && avatarTumble != null ? avatarTumble(avatar) : null;
    internal static void SetTumble(PlayerAvatar avatar, PlayerTumble tumble)
    {
        if (avatar != null && avatarTumble != null)
            avatarTumble(avatar) = tumble;
    }

    /// Avatars turned off between runs get parked here.
    internal static UnityEngine.Vector3 ParkingSpot()
    {
        // Where the game parks them (`AssetManager.physDisabledPosition`), or high up if that can't be read.
        AssetManager assets = AssetManager.instance;
        // If the instance or the field handle is missing, the avatar goes to a fixed point 3000
        // units straight up.
        return assets != null && physDisabledPosition != null ?
            physDisabledPosition(assets) : new UnityEngine.Vector3(0f, 3000f, 0f);
    }

    /// So lobby-created objects survive the scene reset of the run that's about to start.
    internal static bool CanSetPersistent => persistSetter != null;
    /// <summary>
    /// Calls the property setter through MethodInfo.Invoke with the flag boxed in an object array.
    /// It does nothing when the view is null or the setter was not found.
    /// </summary>
    internal static void SetPersistent(PhotonView view, bool persistent)
    {
        if (view != null && persistSetter != null)
            persistSetter.Invoke(view, new object[] { persistent });
    }

    // The access map.
    static readonly FieldRef<SteamLobbyManager, Lobby> currentLobby = Ref<SteamLobbyManager, Lobby>("currentLobby");
    static readonly FieldRef<GameManager, bool> connectRandom = Ref<GameManager, bool>("connectRandom");
    static readonly FieldRef<RunManager, bool> restarting = Ref<RunManager, bool>("restarting");
    static readonly FieldRef<RunManager, Level> debugLevel = Ref<RunManager, Level>("debugLevel");
    static readonly FieldRef<RunManager, RunManagerPUN> runManagerPun = Ref<RunManager, RunManagerPUN>("runManagerPUN");
    static readonly FieldRef<RunManagerPUN, PhotonView> runManagerPunView = Ref<RunManagerPUN, PhotonView>("photonView");
    static readonly FieldRef<PlayerAvatar, bool> avatarSpawned = Ref<PlayerAvatar, bool>("spawned");
    static readonly FieldRef<PlayerAvatar, bool> avatarLevelAnimationCompleted = Ref<PlayerAvatar, bool>("levelAnimationCompleted");
    static readonly FieldRef<PlayerAvatar, bool> avatarOutroDone = Ref<PlayerAvatar, bool>("outroDone");
    static readonly FieldRef<LoadingUI, bool> uiLevelAnimationCompleted = Ref<LoadingUI, bool>("levelAnimationCompleted");
    static readonly FieldRef<PlayerAvatar, PlayerDeathHead> avatarDeathHead = Ref<PlayerAvatar, PlayerDeathHead>("playerDeathHead");
    static readonly FieldRef<PlayerAvatar, PlayerTumble> avatarTumble = Ref<PlayerAvatar, PlayerTumble>("tumble");
    static readonly FieldRef<AssetManager, UnityEngine.Vector3> physDisabledPosition = Ref<AssetManager, UnityEngine.Vector3>("physDisabledPosition");

    /// <summary>
    /// A static field of PhotonNetwork, so RoomCloseConfirmed reads it with GetValue(null) and no
    /// instance.
    /// </summary>
    static readonly FieldInfo roomCloseConfirmed = Field(typeof(PhotonNetwork), "persistentObjectsRoomClosed");
    static readonly MethodInfo persistSetter = Setter(typeof(PhotonView), "PersistAcrossSceneReset");

    // The inner workings.
    static FieldRef<T, F> Ref<T, F>(string name) where T : class
    {
        // Any exception from binding is caught here, so a missing field nulls only its own handle
        // and never fails the static initializer of the whole class.
        try { return AccessTools.FieldRefAccess<T, F>(name); }
        catch (Exception e)
        {
            Plugin.Log.LogError($"Couldn't find {typeof(T).Name}.{name} (game update?). The feature that needs it is turned off. {e.Message}");
            return null;
        }
    }

    static FieldInfo Field(Type type, string name)
    {
        // AccessTools.Field returns null rather than throwing when nothing matches, so a null
        // check is enough here, unlike Ref.
        FieldInfo found = AccessTools.Field(type, name);
        if (found == null)
            Plugin.Log.LogError($"Couldn't find {type.Name}.{name} (game update?). Late join will stay closed.");
        return found;
    }

    static MethodInfo Setter(Type type, string property)
    {
        MethodInfo setter = AccessTools.PropertySetter(type, property);
        if (setter == null)
            Plugin.Log.LogError($"Couldn't find {type.Name}.{property} (game update?). Late joiners may get stuck loading.");
        return setter;
    }

    /// <summary>
    /// Gives a default Lobby when the manager or the field handle is missing.
    /// </summary>
    internal static Lobby CurrentLobby(SteamLobbyManager manager) =>
        manager != null && currentLobby != null ?
            currentLobby(manager) :
            default;
    /// <summary>
    /// False when unreadable, so a session whose flag can't be read counts as not public.
    /// </summary>
    internal static bool IsPublicSession(GameManager manager) => manager != null && connectRandom != null && connectRandom(manager);
    internal static bool IsRestarting(RunManager manager) => manager != null && restarting != null && restarting(manager);
    /// <summary>
    /// Returns whether the write actually happened, so callers can tell when the debug level was
    /// not set.
    /// </summary>
    internal static bool SetDebugLevel(RunManager manager, Level level)
    {
        if (manager == null || debugLevel == null)
            return false;
        debugLevel(manager) = level;
        return true;
    }
    /// <summary>
    /// Two hops, RunManager to RunManagerPUN to its PhotonView. Either handle missing, or a null
    /// RunManagerPUN, gives null.
    /// </summary>
    internal static PhotonView RunManagerView(RunManager manager)
    {
        if (manager == null || runManagerPun == null || runManagerPunView == null)
            return null;
        RunManagerPUN pun = runManagerPun(manager);
        return pun != null ? runManagerPunView(pun) : null;
    }

    /// <summary>
    /// Unlike the other readers, this one defaults to true when the avatar is null or the field
    /// can't be read.
    /// </summary>
    internal static bool IsSpawned(PlayerAvatar avatar) => avatar == null || avatarSpawned == null || avatarSpawned(avatar);
    internal static bool AvatarLevelAnimationDone(PlayerAvatar avatar) => avatar != null && avatarLevelAnimationCompleted != null && avatarLevelAnimationCompleted(avatar);
    /// <summary>
    /// Returns true only when it flips the flag from false to true. An avatar that is already
    /// marked, or unreadable, returns false, so callers can count real changes.
    /// </summary>
    internal static bool MarkAvatarLevelAnimationDone(PlayerAvatar avatar)
    {
        if (avatar == null || avatarLevelAnimationCompleted == null || avatarLevelAnimationCompleted(avatar))
            return false;
        avatarLevelAnimationCompleted(avatar) = true;
        return true;
    }
    internal static bool CanMarkOutroDone => avatarOutroDone != null;
    /// <summary>
    /// Same contract as MarkAvatarLevelAnimationDone: true only on an actual false-to-true write.
    /// </summary>
    internal static bool MarkOutroDone(PlayerAvatar avatar)
    {
        if (avatar == null || avatarOutroDone == null || avatarOutroDone(avatar))
            return false;
        avatarOutroDone(avatar) = true;
        return true;
    }
    /// <summary>
    /// A null UI or an unreadable field counts as finished.
    /// </summary>
    internal static bool LoadingScreenDone(LoadingUI ui) => ui == null || uiLevelAnimationCompleted == null || uiLevelAnimationCompleted(ui);

    /// `null` if unreadable, which is how the other code degrades.
    internal static bool? RoomCloseConfirmed => roomCloseConfirmed != null ? (bool)roomCloseConfirmed.GetValue(null) : null;
}
