/*
 * The rules a pick-up rests on: PickUpRun over a fake yard, its screen lines, the page's messages
 * and the script literals sent to it, and what a yard package spot is.
 */
using UnpackAll.Core;

namespace UnpackAll.Tests;

/// <summary>
/// Runs PickUpRun against FakeYard, an IPickUpGame whose answers are fixed for each test, so each
/// branch can be reached without the game.
/// </summary>
public sealed class PickUpRulesTests
{
    /// <summary>
    /// Furniture 40 with config 700 and bag form 701, marked bought; 40 is also the id the tests
    /// pass as the clicked furniture.
    /// </summary>
    private static readonly YardPackage Bought = new(40, 700, 701, IsBought: true);
    private static readonly PlacedItem InBag = new(PickUpPlace.Bag, 1, 90);

    [Fact]
    public void The_entry_is_missing_enabled_or_disabled_with_the_refusal()
    {
        // No entry for something not ours or for no selection; an empty string means enabled, and
        // a refusal text means disabled, shown in the chosen language.
        Assert.Null(PickUpRun.EntryState(new FakeYard(new YardRead.NotOurs()), 40, false));
        Assert.Null(PickUpRun.EntryState(new FakeYard(new YardRead.Ready(Bought)), null, false));
        Assert.Equal("", PickUpRun.EntryState(new FakeYard(new YardRead.Ready(Bought)), 40, false));
        Assert.Equal("它正在搬动或安装", PickUpRun.EntryState(new FakeYard(new YardRead.Refused(Texts.BeingMoved)), 40, true));
    }

    [Fact]
    public void A_click_on_nothing_of_ours_finds_the_package_gone()
    {
        Assert.IsType<PickUpOutcome.Gone>(PickUpRun.Run(new FakeYard(new YardRead.NotOurs()), 40));
        // A null id counts as gone even when the yard would be ready.
        Assert.IsType<PickUpOutcome.Gone>(PickUpRun.Run(new FakeYard(new YardRead.Ready(Bought)), null));
    }

    [Fact]
    public void With_no_room_anywhere_the_package_stays_in_the_yard()
    {
        // Bag and Shopping are both left null, so neither place takes the item.
        var yard = new FakeYard(new YardRead.Ready(Bought));

        Assert.IsType<PickUpOutcome.NoRoom>(PickUpRun.Run(yard, 40));
        // The package is removed from the yard only once its item has a place.
        Assert.False(yard.WasRemoved);
    }

    [Fact]
    public void A_full_bag_sends_the_item_to_a_shopping_bag()
    {
        // With Bag left null, the item goes to the shopping bag, and WasBought carries the
        // package's bought flag.
        var yard = new FakeYard(new YardRead.Ready(Bought)) { Shopping = new PlacedItem(PickUpPlace.ShoppingBag, 900_000_000, 91) };

        Assert.Equal(new PickUpOutcome.PickedUp(PickUpPlace.ShoppingBag, WasBought: true), PickUpRun.Run(yard, 40));
        Assert.True(yard.WasRemoved);
    }

    [Fact]
    public void A_yard_that_keeps_the_package_fails_and_says_whether_the_item_came_back_out()
    {
        // Removal fails in both cases; TakesBack true gives Failed(true) and false gives
        // Failed(false), so the flag says whether the item came back out.
        Assert.Equal(new PickUpOutcome.Failed(true),
            PickUpRun.Run(new FakeYard(new YardRead.Ready(Bought)) { Bag = InBag, Removes = false, TakesBack = true }, 40));
        Assert.Equal(new PickUpOutcome.Failed(false),
            PickUpRun.Run(new FakeYard(new YardRead.Ready(Bought)) { Bag = InBag, Removes = false }, 40));
    }

    [Fact]
    public void Pick_up_lines_read_in_english_and_chinese()
    {
        var bought = new PickUpOutcome.PickedUp(PickUpPlace.ShoppingBag, WasBought: true);

        Assert.Equal("Your bag is full, so the package went into a shopping bag in the living room. It can no longer be returned to the shop.",
            PickUpMessage.Describe(bought));
        Assert.Equal("背包已满，包裹已放进客厅的购物袋。它已无法再退货。", PickUpMessage.Describe(bought, isChinese: true));
        Assert.Equal("Can't pick up this package: it can't go in a bag.", PickUpMessage.Describe(new PickUpOutcome.Refused(Texts.NoBagForm)));
        // Failed(true) reads as PickUpFailed and Failed(false) as PickUpFailedKept.
        Assert.Equal(Texts.PickUpFailed.En, PickUpMessage.Describe(new PickUpOutcome.Failed(true)));
        Assert.Equal(Texts.PickUpFailedKept.Zh, PickUpMessage.Describe(new PickUpOutcome.Failed(false), isChinese: true));
    }

    [Fact]
    public void Only_our_three_bare_page_messages_are_commands()
    {
        Assert.IsType<PageCommand.PickUp>(PageCommand.Parse("slmod|unpackall|pickup"));
        Assert.IsType<PageCommand.Ready>(PageCommand.Parse("slmod|unpackall|ready"));
        Assert.IsType<PageCommand.NoScript>(PageCommand.Parse("slmod|unpackall|noscript"));
        // Only an exact match counts: an extra part or another name in the middle gives Unknown,
        // which carries the raw text.
        Assert.Equal(new PageCommand.Unknown("slmod|unpackall|ready|x"), PageCommand.Parse("slmod|unpackall|ready|x"));
        Assert.Equal(new PageCommand.Unknown("slmod|other|ready"), PageCommand.Parse("slmod|other|ready"));
    }

    [Fact]
    public void A_script_literal_cannot_end_the_string_or_the_script()
    {
        Assert.Equal("\"a\\\"b\\\\c\\u003c/script>\\u2028\\u000a\"", JsText.Literal("a\"b\\c</script>\u2028\n"));
        // Null gives an empty literal, while PickMenu passes a null refusal through as JavaScript
        // null.
        Assert.Equal("\"\"", JsText.Literal(null));
        Assert.Equal("window.__slunpackall&&window.__slunpackall.pickMenu(null,\"Pick up\",\"\")", PageCalls.PickMenu(null, "Pick up", ""));
    }

    [Fact]
    public void A_home_package_spot_is_the_prefix_and_digits_and_the_first_item_of_the_dye_slot_is_taken()
    {
        // The prefix must be followed by digits; the bare prefix, a letter after it, and null are
        // all refused.
        Assert.True(YardRules.IsHomePackageSpot("HomePackage12"));
        Assert.False(YardRules.IsHomePackageSpot("HomePackage"));
        Assert.False(YardRules.IsHomePackageSpot("HomePackageA"));
        Assert.False(YardRules.IsHomePackageSpot(null!));
        var slots = new Dictionary<int, int> { [701] = 0, [702] = 2, [703] = 2 };
        // ItemFor takes the first id whose slot matches: slot 2 gives 702, not 703, and slot 5
        // matches none and gives 0.
        Assert.Equal(702, YardRules.ItemFor([701, 702, 703], id => slots[id], 2));
        Assert.Equal(0, YardRules.ItemFor([701, 702, 703], id => slots[id], 5));
    }

    private sealed class FakeYard(YardRead read) : IPickUpGame
    {
        public PlacedItem? Bag { get; init; }
        public PlacedItem? Shopping { get; init; }
        public bool Removes { get; init; } = true;
        public bool TakesBack { get; init; }
        public bool WasRemoved { get; private set; }

        public YardRead Read(long furnitureId) => read;

        public PlacedItem? AddToBag(int itemConfigId) => Bag;

        public PlacedItem? AddToShoppingBag(int itemConfigId) => Shopping;

        /// <summary>
        /// Records the reported removal, so a test can see whether the package left the yard.
        /// </summary>
        public bool RemoveFromYard(YardPackage package) => WasRemoved = Removes;

        public bool TakeBack(PlacedItem item) => TakesBack;
    }
}
