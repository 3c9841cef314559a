namespace UnpackAll.Core;

/* The furniture package the game's workbench just crafted: its ItemId, which the deliver
   command takes, and its ConfigId, which the aid platform lists a commission need by. */
public readonly record struct CraftedPackage(long ItemId, int ConfigId);
