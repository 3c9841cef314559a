namespace UnpackAll.Core;

/* What starting the lined-up unpacks does to the character's queue. */
public enum QueueOnStart
{
    /* The unpacks join an empty queue. */
    Appends,

    /* The character already has actions of its own, which the start would replace. */
    ReplacesPlayerActions,
}
