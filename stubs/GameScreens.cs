/*
 * Stand-in for the game's screens (GameCore.HotUpdate.ReduxUI): which windows are open, the
 * screens' state store, and the click menu's open and close actions, which set the menu's state
 * as the game's actions do. The WebUI_ classes only name a window. Members marked "host's side"
 * let a run open windows.
 */
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using UiType = Il2CppSystem.Type;

namespace GameCore.HotUpdate.ReduxUI
{
    public class BaseReduxState : Il2CppObjectBase
    {
    }

    public sealed class State_Web_SelectMenu : BaseReduxState
    {
        public long SelectLogicId;
    }

    public sealed class State_Web_BackpackUI : BaseReduxState
    {
        public bool IsDualBag;
    }

    public sealed class ReduxStoreLayer
    {
        public Il2CppSystem.Collections.Generic.Dictionary<UiType, BaseReduxState>? stateTree = new();
    }

    public sealed class ReduxUISystem : BaseSingleton<ReduxUISystem>
    {
        public ReduxStoreLayer? reduxStoreLayer = new();

        /* Host's side: the open windows, each with whether it is modal. */
        public readonly Dictionary<UiType, bool> Open = [];

        public bool IsUIActive(UiType window) => Open.ContainsKey(window);

        public bool HasModalUIOpenExcept(UiType window) => Open.Any(open => open.Value && open.Key != window);

        public T? GetState<T>(UiType state) where T : BaseReduxState =>
            reduxStoreLayer?.stateTree?.GetValueOrDefault(state) as T;

        /* Host's side, and what the game's actions do: a window opens with its state. */
        public void Show<TWindow>(BaseReduxState state, bool isModal = false)
        {
            Open[Il2CppType.Of<TWindow>()] = isModal;
            reduxStoreLayer!.stateTree![new UiType(state.GetType())] = state;
        }
    }

    public static class Ac_SelectMenu_Open
    {
        /* The click menu opens on an entry. */
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SendAction(long FurnitureLogicId) =>
            ReduxUISystem.Instance.Show<WebUI_SelectMenu>(new State_Web_SelectMenu { SelectLogicId = FurnitureLogicId });
    }

    public static class Ac_SelectMenu_Close
    {
        public static void SendAction()
        {
            ReduxUISystem.Instance.Open.Remove(Il2CppType.Of<WebUI_SelectMenu>());
            ReduxUISystem.Instance.reduxStoreLayer?.stateTree?.Remove(Il2CppType.Of<State_Web_SelectMenu>());
        }
    }

    public sealed class WebUI_SelectMenu { }
    public sealed class WebUI_BackpackUI { }
    public sealed class WebUI_Brew { }
    public sealed class WebUI_Compressor { }
    public sealed class WebUI_Cooking { }
    public sealed class WebUI_DroneHub { }
    public sealed class WebUI_Dye { }
    public sealed class WebUI_GreenhouseBuild { }
    public sealed class WebUI_MaterialRack { }
    public sealed class WebUI_RatCage { }
    public sealed class WebUI_ShopUI { }
    public sealed class WebUI_Shredder { }
    public sealed class WebUI_ToolTable { }
    public sealed class WebUI_TradeUI { }
}
