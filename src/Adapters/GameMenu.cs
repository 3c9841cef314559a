/*
 * Tracks which entry the select menu is open on and closes the menu only for that entry. Opening
 * records an id for the current frame. OpenOn prefers that record within the same frame and
 * otherwise reads the game's UI system and state tree. CloseIfOn compares against OpenOn before
 * sending the close action.
 */
using Il2CppInterop.Runtime;
using GameCore.HotUpdate.ReduxUI;

namespace UnpackAll.Adapters;

/// <summary>
/// The cross-scene select menu: which entry it is open on, and closing it again.
/// </summary>
internal static class GameMenu
{
    /// <summary>
    /// Both type handles are looked up once, on first use, and cached in these fields.
    /// </summary>
    private static Il2CppSystem.Type? _menuPage;
    private static Il2CppSystem.Type? _menuState;
    private static long _openingOn;
    /// <summary>
    /// Starts at -1 so the record never matches a real frame before Opening is first called.
    /// </summary>
    private static int _openingFrame = -1;

    private static Il2CppSystem.Type MenuPage => _menuPage
        ??= Il2CppType.Of<WebUI_SelectMenu>();

    private static Il2CppSystem.Type MenuState => _menuState
        ??= Il2CppType.Of<State_Web_SelectMenu>();

    /// <summary>
    /// Records that the menu is being opened on this entry, for the rest of this frame.
    /// </summary>
    public static void Opening(long id)
    {
        _openingOn = id;
        _openingFrame = UnityEngine.Time.frameCount;
    }

    /// <summary>
    /// What is open right now: in the frame the mod opened the menu, the mod's own record, since the
    /// game has not marked it open yet; otherwise the game's menu state.
    /// </summary>
    public static long? OpenOn()
    {
        if (_openingFrame == UnityEngine.Time.frameCount)
            return _openingOn == 0 ? null : _openingOn;
        ReduxUISystem? system = GameSingleton.Existing<ReduxUISystem>();
        if (system == null || !system.IsUIActive(MenuPage))
            return null;
        Il2CppSystem.Collections.Generic.Dictionary<Il2CppSystem.Type, BaseReduxState>? states =
            system.reduxStoreLayer?.stateTree;
        if (states == null || !states.TryGetValue(MenuState, out BaseReduxState? state))
            return null;
        State_Web_SelectMenu? menu = state?.TryCast<State_Web_SelectMenu>();
        // TryCast gives null if the stored state is not the menu state. A SelectLogicId of 0 also
        // means no entry is open.
        return menu == null || menu.SelectLogicId == 0 ? null : menu.SelectLogicId;
    }

    /// <summary>
    /// Closes the menu, but only if it is still the one this entry opened: the open is asynchronous,
    /// so a close sent on the press can land on a scene already showing something else.
    /// </summary>
    public static void CloseIfOn(long id)
    {
        if (OpenOn() == id)
            Ac_SelectMenu_Close.SendAction();
    }
}
