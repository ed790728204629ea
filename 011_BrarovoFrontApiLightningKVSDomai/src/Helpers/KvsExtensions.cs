/*
 * Compares two lists for content equality regardless of element order. IsEquals first settles the
 * null, count and empty cases, then picks a branch by the exact element type T, indexes the second
 * list by that type's key (Id, id, Number, Code or TerminalCode) and looks up each element of the
 * first list there. Most branches then hand the pair to ComparePos, which relies on the element's
 * own CompareTo returning 0; OutOfTurnInfo pairs are compared field by field instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Lightning.Domain.Dto.KitchenOrderData;
using Brarovo.Front.Api.Lightning.KVS.Domain.Dto.KitchenOrder;
using Brarovo.Front.Api.Lightning.KVS.Domain.Entities;

namespace Brarovo.Front.Api.Lightning.KVS.Domain.Helpers
{
    public static class KvsExtensions
    {
        /// <summary>
        /// Two null lists are equal, and one null list against a non-null one is not; lists of
        /// different lengths are unequal and two empty lists are equal before any element is looked
        /// at.
        /// </summary>
        public static bool IsEquals<T>(this IList<T> collectionOne, IList<T> collectionTwo)
            where T : class, IKvsObjectForEqualsOperation
        {
            if (collectionOne != null && collectionTwo == null)
                return false;
            if (collectionOne == null && collectionTwo != null)
                return false;
            if (collectionOne == null && collectionTwo == null)
                return true;
            if (collectionOne.Count != collectionTwo.Count)
                return false;

            if (!collectionOne.Any() && !collectionTwo.Any())
                return true;
            // r starts false and is only set inside a branch loop, so a non-empty list whose T
            // matches no branch below returns false, and so does a list whose elements are all
            // null, because OfType skips null elements and the loop never runs.
            bool r = false;

            // typeof(T) is matched exactly, so a list whose T is a subclass or an interface of
            // these element types falls through every branch.
            if (typeof(T) == typeof(CurrentPositionInfo))
            {
                // ToDictionary throws ArgumentException when the second list holds two elements
                // with the same Id; with no try block, as here, the exception reaches the caller.
                Dictionary<Guid, CurrentPositionInfo> twoCollectionAsDictionary =
                    collectionTwo
                        .OfType<CurrentPositionInfo>()
                        .ToDictionary(o => o.Id,
                        o => o);

                // Each first-list element must find an element under the same key in the second
                // list and compare equal to it; order is irrelevant, so [A(id 1), B(id 2)] against
                // [B(id 2), A(id 1)] finds both keys and returns true.
                foreach (var item in collectionOne.OfType<CurrentPositionInfo>().ToList())
                {
                    if (!twoCollectionAsDictionary.ContainsKey(item.Id))
                        return false;

                    r = ComparePos(item, twoCollectionAsDictionary[item.Id]);
                    if (!r)
                        return false;
                }
            }
            else if (typeof(T) == typeof(DeletedItemInfo))
            {
                Dictionary<Guid, DeletedItemInfo> twoCollectionAsDictionary =
                    collectionTwo
                        .OfType<DeletedItemInfo>()
                        .ToDictionary(o => o.Id,
                        o => o);

                foreach (var item in collectionOne.OfType<DeletedItemInfo>().ToList())
                {
                    if (!twoCollectionAsDictionary.ContainsKey(item.Id))
                        return false;

                    r = ComparePos(item, twoCollectionAsDictionary[item.Id]);
                    if (!r)
                        return false;
                }
            }

            else if (typeof(T) == typeof(KitchenItemProductDto))
            {
                // Here exceptions are swallowed: a duplicate Id in the second list makes
                // ToDictionary throw before any comparison, r is still false and the method
                // returns false instead of throwing.
                try
                {
                    Dictionary<Guid, KitchenItemProductDto> twoCollectionAsDictionary =
                        collectionTwo
                            .OfType<KitchenItemProductDto>()
                            .ToDictionary(o => o.Id,
                            o => o);

                    foreach (var item in collectionOne.OfType<KitchenItemProductDto>().ToList())
                    {
                        if (!twoCollectionAsDictionary.ContainsKey(item.Id))
                            return false;
                        r = ComparePos(item, twoCollectionAsDictionary[item.Id]);
                        if (!r)
                            return false;
                    }
                }
                catch (Exception)
                {
                }
            }

            else if (typeof(T) == typeof(KvsOrderDto))
            {
                Dictionary<Guid, KvsOrderDto> twoCollectionAsDictionary =
                    collectionTwo
                        .OfType<KvsOrderDto>()
                        .ToDictionary(o => o.Id,
                        o => o);

                foreach (var item in collectionOne.OfType<KvsOrderDto>().ToList())
                {
                    if (!twoCollectionAsDictionary.ContainsKey(item.Id))
                        return false;

                    r = ComparePos(item, twoCollectionAsDictionary[item.Id]);
                    if (!r)
                        return false;
                }
            }

            else if (typeof(T) == typeof(KitchenOrderItemDataDto))
            {
                // This type and BumpItemData expose their key as lowercase id, not Id.
                Dictionary<Guid, KitchenOrderItemDataDto> twoCollectionAsDictionary =
                    collectionTwo
                        .OfType<KitchenOrderItemDataDto>()
                        .ToDictionary(o => o.id,
                        o => o);

                foreach (var item in collectionOne.OfType<KitchenOrderItemDataDto>().ToList())
                {
                    if (!twoCollectionAsDictionary.ContainsKey(item.id))
                        return false;

                    r = ComparePos(item, twoCollectionAsDictionary[item.id]);
                    if (!r)
                        return false;
                }
            }

            else if (typeof(T) == typeof(ModifierInfo))
            {
                // Keyed by the string Number; a duplicate or null Number in the second list throws
                // inside ToDictionary, is caught here and leaves the result false.
                try
                {
                    Dictionary<string, ModifierInfo> twoCollectionAsDictionary =
                        collectionTwo
                            .OfType<ModifierInfo>()
                            .ToDictionary(o => o.Number,
                            o => o);

                    foreach (var item in collectionOne.OfType<ModifierInfo>().ToList())
                    {
                        if (!twoCollectionAsDictionary.ContainsKey(item.Number))
                            return false;

                        r = ComparePos(item, twoCollectionAsDictionary[item.Number]);
                        if (!r)
                            return false;
                    }
                }
                catch (Exception)
                {
                }
            }

            else if (typeof(T) == typeof(BumpViewModeData))
            {
                // Keyed by Code with no try block, so a duplicate or null Code in the second list
                // throws out of IsEquals.
                Dictionary<string, BumpViewModeData> twoCollectionAsDictionary =
                    collectionTwo
                        .OfType<BumpViewModeData>()
                        .ToDictionary(o => o.Code,
                        o => o);

                foreach (var item in collectionOne.OfType<BumpViewModeData>().ToList())
                {
                    if (!twoCollectionAsDictionary.ContainsKey(item.Code))
                        return false;

                    r = ComparePos(item, twoCollectionAsDictionary[item.Code]);
                    if (!r)
                        return false;
                }
            }


            else if (typeof(T) == typeof(BumpItemData))
            {
                Dictionary<Guid, BumpItemData> twoCollectionAsDictionary =
                    collectionTwo
                        .OfType<BumpItemData>()
                        .ToDictionary(o => o.id,
                        o => o);

                foreach (var item in collectionOne.OfType<BumpItemData>().ToList())
                {
                    if (!twoCollectionAsDictionary.ContainsKey(item.id))
                        return false;

                    r = ComparePos(item, twoCollectionAsDictionary[item.id]);
                    if (!r)
                        return false;
                }
            }

            else if (typeof(T) == typeof(OutOfTurnInfo))
            {

                // OutOfTurnInfo entries are keyed by TerminalCode and compared here field by field
                // instead of through ComparePos.
                Dictionary<string, OutOfTurnInfo> twoCollectionAsDictionary =
                    collectionTwo
                        .OfType<OutOfTurnInfo>()
                        .ToDictionary(o => o.TerminalCode,
                        o => o);

                foreach (var item in collectionOne.OfType<OutOfTurnInfo>().ToList())
                {
                    if (!twoCollectionAsDictionary.ContainsKey(item.TerminalCode))
                        return false;

                    var terminal = twoCollectionAsDictionary[item.TerminalCode];

                    // The IsOutOfTurn flags must match first; r keeps this result when neither
                    // date check below changes it.
                    r = terminal.IsOutOfTurn == item.IsOutOfTurn;
                    if (!r)
                        return false;

                    // When both dates are set, they decide r, and a mismatch ends the comparison.
                    if (terminal.OutOfTurnIsTrueFirstChanged.HasValue && item.OutOfTurnIsTrueFirstChanged.HasValue)
                    {
                        r = terminal.OutOfTurnIsTrueFirstChanged.Value == item.OutOfTurnIsTrueFirstChanged.Value;
                        if (!r)
                            return false;
                    }
                    else
                    {
                        // With only one side holding a date the entries differ: an item date with
                        // no terminal date, or the reverse, returns false, while two missing dates
                        // pass, so for example both null leaves r true from the flag check.
                        if (item.OutOfTurnIsTrueFirstChanged.HasValue)
                        {
                            if (!terminal.OutOfTurnIsTrueFirstChanged.HasValue)
                                return false;
                        }
                        if (terminal.OutOfTurnIsTrueFirstChanged.HasValue)
                        {
                            if (!item.OutOfTurnIsTrueFirstChanged.HasValue)
                                return false;
                        }
                    }

                    // Together with the IsOutOfTurn check and the first date, this comparison
                    // decides the entry.
                    if (terminal.OutOfTurnIsFalseFirstChanged.HasValue && item.OutOfTurnIsFalseFirstChanged.HasValue)
                    {
                        r = terminal.OutOfTurnIsFalseFirstChanged.Value == item.OutOfTurnIsFalseFirstChanged.Value;
                        if (!r)
                            return false;
                    }
                    else
                    {
                        // Same rule for the second date: exactly one side set means a mismatch,
                        // and both missing passes.
                        if (item.OutOfTurnIsFalseFirstChanged.HasValue)
                        {
                            if (!terminal.OutOfTurnIsFalseFirstChanged.HasValue)
                                return false;
                        }
                        if (terminal.OutOfTurnIsFalseFirstChanged.HasValue)
                        {
                            if (!item.OutOfTurnIsFalseFirstChanged.HasValue)
                                return false;
                        }
                    }
                }
            }

            // Mismatches return early, so r is true here when the last comparison made succeeded
            // and false when no comparison was made.
            return r;
        }

        /// <summary>
        /// Returns false for a missing second element and otherwise treats CompareTo returning 0 as
        /// equal; firstPos is never null here because OfType drops nulls from the first list.
        /// </summary>
        static bool ComparePos<T>(T firstPos, T secondPos)
        where T : class, IComparable
        {
            if (secondPos == null)
                return false;
            return firstPos.CompareTo(secondPos) == 0;
        }
    }
}
