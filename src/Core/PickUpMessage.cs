/*
 * Turns a pick-up outcome into player-facing text in English or Chinese. Most of it comes from
 * shared Texts phrases, with the refusal reason spliced in and a note appended when a bought item
 * is picked up.
 */
using System;

namespace UnpackAll.Core
{
    public static class PickUpMessage
    {
        public static string Describe(PickUpOutcome outcome, bool isChinese = false)
        {
            // The Failed arm with TookBack true must stay above the bare Failed arm, which would
            // otherwise catch both.
            return outcome switch
            {
                PickUpOutcome.Gone => Texts.PickUpGone.Pick(isChinese),
                PickUpOutcome.Refused refused => isChinese
                    ? "无法拿起这个包裹：" + refused.Reason.Zh + "。"
                    : "Can't pick up this package: " + refused.Reason.En + ".",
                PickUpOutcome.NoRoom => Texts.PickUpNoRoom.Pick(isChinese),
                PickUpOutcome.Failed { TookBack: true } => Texts.PickUpFailed.Pick(isChinese),
                PickUpOutcome.Failed => Texts.PickUpFailedKept.Pick(isChinese),
                PickUpOutcome.PickedUp picked => Picked(picked, isChinese),
                _ => throw new InvalidOperationException("unknown pick up outcome " + outcome),
            };
        }

        private static string Picked(PickUpOutcome.PickedUp picked, bool isChinese)
        {
            var where = (picked.Place is PickUpPlace.Bag ? Texts.PickedIntoBag : Texts.PickedIntoShoppingBag)
                .Pick(isChinese);
            // English joins the two phrases with a space, while Chinese joins them directly.
            return picked.WasBought ? where + (isChinese ? "" : " ") + Texts.NoLongerRefundable.Pick(isChinese) : where;
        }
    }
}
