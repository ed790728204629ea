/*
 * Carries an order's routing data as flat DTOs with lower-case property names: the order's state,
 * revision and flags, its queue, its routing actions, and its items with their own actions. Each
 * CompareTo here serves as an equality test, returning 0 when every compared field matches and -1
 * otherwise, never 1. The order compares its actions and items through the IsEquals list
 * extension, and each item compares its own actions the same way. A change to any compared field
 * in the tree therefore makes two orders unequal.
 */
using System;
using System.Collections.Generic;
using Brarovo.Front.Api.Lightning.Domain.Dto.KitchenOrderData.Enums;
using Brarovo.Front.Api.Lightning.Domain.Entities;
using Brarovo.Front.Api.Lightning.Domain.Helpers;

namespace Brarovo.Front.Api.Lightning.Domain.Dto.KitchenOrderData
{
    /// <summary>
    /// The balancer's routing data of an order (Entities.KitchenOrderData), flattened for the
    /// screens. CompareTo gives 0 when equal and -1 otherwise.
    /// </summary>
    public class KitchenOrderDataDto : IComparable, IBumpActionInfo
    {
        public int state { get; set; }
        public List<KVSActionDto> actions { get; set; }
        public List<KitchenOrderItemDataDto> items { get; set; }
        public KitchenOrderAdditionalDataDto queue { get; set; }
        public bool deleted { get; set; }
        public bool paid { get; set; }
        public bool clear { get; set; }
        public int revision { get; set; }

        /// <summary>
        /// Same priority as KitchenOrderData.Status: clear, deleted, paid, else New.
        /// </summary>
        public OrderStatus Status =>
            clear ? OrderStatus.Clear : deleted ? OrderStatus.Deleted : paid ? OrderStatus.Paid : OrderStatus.New;

        /// <summary>
        /// A null DTO counts as not cleared.
        /// </summary>
        public static bool IsOrderCleared(KitchenOrderDataDto dto) => dto != null && dto.clear;

        /// <summary>
        /// Compares state, flags, revision, queue codes, actions and items. For example, two orders
        /// that differ only in revision 3 versus 4 give -1.
        /// </summary>
        public int CompareTo(object obj)
        {
            var other = obj as KitchenOrderDataDto;
            // A null or non-DTO argument gives -1. The queue codes are read through ?., so two
            // null queues match. A null queue against a queue with queue_code 0 compares null with
            // 0 and gives -1.
            if (other == null || other.state != state || other.deleted != deleted || other.paid != paid ||
                other.clear != clear || other.revision != revision ||
                other.queue?.group_code != queue?.group_code || other.queue?.queue_code != queue?.queue_code ||
                !actions.IsEquals(other.actions) || !items.IsEquals(other.items))
            {
                return -1;
            }

            return 0;
        }
    }

    /// <summary>
    /// A terminal's routing action (Entities.KVSAction with its access level flattened).
    /// </summary>
    public class KVSActionDto : IComparable, ICloneable, IObjectForEqualsOperation
    {
        public string terminalCode { get; set; }
        /// <summary>
        /// Nullable, so an action may carry no status code. Null matches only null in CompareTo.
        /// </summary>
        public int? bumpToStatusCode { get; set; }
        public string viewMode { get; set; }

        public int CompareTo(object obj)
        {
            return obj is KVSActionDto other && other.terminalCode == terminalCode &&
                   other.bumpToStatusCode == bumpToStatusCode && other.viewMode == viewMode ? 0 : -1;
        }

        /// <summary>
        /// MemberwiseClone gives a shallow copy, which is enough here because every field is a
        /// string or an int?.
        /// </summary>
        public object Clone() => MemberwiseClone();
    }

    public class KitchenOrderItemDataDto : IComparable, IObjectForEqualsOperation
    {
        public Guid id { get; set; }
        public List<KVSActionDto> actions { get; set; }
        public Guid? parentItemId { get; set; }
        public bool deleted { get; set; }

        public int CompareTo(object obj)
        {
            // An item matches only when id, parent id, deleted flag and its action list all match.
            return obj is KitchenOrderItemDataDto other && other.id == id && other.parentItemId == parentItemId &&
                   other.deleted == deleted && actions.IsEquals(other.actions) ? 0 : -1;
        }
    }

    /// <summary>
    /// The order's queue: a group code and a queue number, both compared by the order's CompareTo.
    /// </summary>
    public class KitchenOrderAdditionalDataDto
    {
        public string group_code { get; set; }
        public int queue_code { get; set; }
    }
}
