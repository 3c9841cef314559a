/*
 * GamePackages: how the character's queue stands before a start.
 */
using GameCore.HotUpdate.Battle.Logic;
using UnpackAll.Core;

namespace UnpackAll.Adapters;

internal sealed partial class GamePackages
{
    /// <summary>
    /// ReplacesPlayerActions when the character already has action lists of its own in the game's
    /// queue, which starting the unpacks would replace; else the unpacks simply append.
    /// </summary>
    private static QueueOnStart ReadQueueOnStart(LeadingRole role, ActionManager actions) =>
        actions.GetQueueLengthForGm(role.InstanceId) > 0
            ? QueueOnStart.ReplacesPlayerActions
            : QueueOnStart.Appends;
}
