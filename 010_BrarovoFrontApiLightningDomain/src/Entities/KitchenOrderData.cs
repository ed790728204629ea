/*
 * Models an order as kitchen data. It holds the order's items, each with KVSAction entries whose
 * PredicateResolution gives an access level, an optional target status code and a view mode. It
 * also holds deleted items with their state, queue group and queue codes, flags and a revision.
 * Status is derived from the flags. Each ToString builds text by calling the ToString of the
 * objects it contains.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Brarovo.Front.Api.Lightning.Domain.Dto.KitchenOrderData.Enums;

namespace Brarovo.Front.Api.Lightning.Domain.Entities
{
	/// <summary>
	/// KitchenOrder Data class
	/// </summary>
	public class KitchenOrderData : KitchenOrderExternalDataInfoBase
	{
		public Guid kitchenOrderId { get; set; }
		public List<KVSAction> actions { get; set; }
		public List<KitchenOrderItemData> items { get; set; }
		public int state { get; set; }
		public KitchenOrderAdditionalData queue { get; set; }
		public List<DeletedKitchenOrderItemData> deleted_items { get; set; }
		public bool deleted { get; set; }
		public bool paid { get; set; }
		public bool clear { get; set; }
		public int revision { get; set; }

		/// <summary>
		/// Convert status order from server to enum from client lightning
		/// </summary>
		public OrderStatus Status
		{
			// Flags are checked in a fixed priority: clear, then deleted, then paid, with New only
			// when all three are false. For example, clear=true with deleted=true gives Clear, and
			// deleted=true with paid=true gives Deleted. state and revision never affect the
			// result.
			get
			{
				var status = OrderStatus.New;
				if (clear)
				{
					status = OrderStatus.Clear;
				}
				else if (deleted)
				{
					status = OrderStatus.Deleted;
				}
				else if (paid)
				{
					status = OrderStatus.Paid;
				}

				return status;
			}
		}

		/// <summary>
		/// Scalar fields go on one line, separated by "; ". queue is added only when set. Each
		/// entry of a non-empty list is written as a header line followed by that entry's own
		/// ToString, so a null list and an empty list print the same way: not at all.
		/// </summary>
		public override string ToString()
		{
			var res = new StringBuilder();

			res.Append($"kitchenOrderId = {kitchenOrderId}; ");
			res.Append($"state = {state}; ");
			res.Append($"deleted = {deleted}; ");
			res.Append($"paid = {paid}; ");
			res.Append($"clear = {clear}; ");
			res.Append($"revision = {revision}; ");

			if (queue != null)
			{
				res.Append($"queue.group_code = {queue.group_code}; queue.queue_code = {queue.queue_code};");
			}

			if (this.actions?.Any() == true)
			{
				foreach (var action in this.actions)
				{
					res.AppendLine("actions: ");
					res.AppendLine(action.ToString());
				}
			}

			if (this.items?.Any() == true)
			{
				foreach (var item in this.items)
				{
					res.AppendLine("items: ");
					res.AppendLine(item.ToString());
				}
			}

			if (this.deleted_items?.Any() == true)
			{
				foreach (var item in this.deleted_items)
				{
					res.AppendLine("deleted_items: ");
					res.AppendLine(item.ToString());
				}
			}

			return res.ToString();
		}
	}

	/// <summary>
	/// KitchenOrderItem Data class
	/// </summary>
	public class KitchenOrderItemData
	{
		public Guid id { get; set; }
		public List<KVSAction> actions { get; set; }
		public Guid? parentItemId { get; set; }
		public bool deleted { get; set; }

		public override string ToString()
		{
			var res = new StringBuilder();

			res.Append($"id = {id}; ");
			// A null parentItemId interpolates as empty text, so it prints as "parentItemId = ; ".
			res.Append($"parentItemId = {parentItemId}; ");
			res.Append($"deleted = {deleted}; ");

			if (this.actions?.Any() == true)
			{
				foreach (var action in this.actions)
				{
					res.AppendLine("itemActions: ");
					res.AppendLine(action.ToString());
				}
			}
			return res.ToString();
		}
	}

	/// <summary>
	/// DeletedKitchenOrderItem Data class
	/// </summary>
	public class DeletedKitchenOrderItemData
	{
		public Guid id { get; set; }
		public int state { get; set; }
		public override string ToString()
		{
			var res = new StringBuilder();

			res.Append($"id = {id}; ");
			res.Append($"state = {state}; ");
			return res.ToString();
		}
	}

	/// <summary>
	/// Access action if device can control this action
	/// </summary>
	public class KVSAction
	{
		public string terminalCode { get; set; }
		public PredicateResolution accessLevel { get; set; }

		/// <summary>
		/// accessLevel's members are read without a null check, so accessLevel must be set before
		/// this is called. A null bumpToStatusCode prints as empty.
		/// </summary>
		public override string ToString()
		{
			StringBuilder res = new StringBuilder();

			res.Append("terminalCode = " + terminalCode + "; ");
			res.Append($"action = {accessLevel.action}; bumpToStatusCode = {accessLevel.bumpToStatusCode}; viewMode = {accessLevel.viewMode};");
			return res.ToString();
		}
	}

	/// <summary>
	/// Available you can change status for order for item
	/// </summary>
	public class PredicateResolution
	{
		public AccessLevel action { get; set; }
		public int? bumpToStatusCode { get; set; }
		public string viewMode { get; set; }
	}

	/// <summary>
	/// Additional information for create queue
	/// </summary>
	public class KitchenOrderAdditionalData
	{
		public string group_code { get; set; }
		public int queue_code { get; set; }
	}
}
