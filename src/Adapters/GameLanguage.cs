/*
 * Asks the game's SettingManager whether it is in simplified Chinese, and treats a missing manager
 * or any exception as not Chinese.
 */
using System;
using GameCore.HotUpdate;

namespace UnpackAll.Adapters;

/// <summary>
/// Whether the game itself is speaking simplified Chinese.
///
/// SettingManager.IsChinese is the game's own test. The read is guarded: when the settings are missing
/// or the read throws, stock English is the safe fallback.
/// </summary>
internal static class GameLanguage
{
    public static bool IsChinese()
    {
        try
        {
            // The null-conditional call yields null when no SettingManager exists yet, and ??
            // turns that into false.
            return GameSingleton.Existing<SettingManager>()?.IsChinese() ?? false;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
