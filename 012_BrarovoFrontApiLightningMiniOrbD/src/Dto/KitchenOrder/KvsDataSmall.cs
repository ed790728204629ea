/*
 * Holds a smaller copy of a kitchen display's state and display settings, filled field by field
 * from a MiniOrbDataDto or left at defaults by the parameterless constructor.
 */
namespace Brarovo.Front.Api.Lightning.MiniOrb.Domain.Dto.KitchenOrder
{
	public class KvsDataSmall
	{
		public string Id { get; set; } = string.Empty;
		public string Code { get; set; } = string.Empty;
		public string Name { get; set; } = string.Empty;
		public bool IsActive { get; set; }
		public int OrdersCount { get; set; }
		public string ExceptionMessage { get; set; }
		public int TryCount { get; set; }
		public int NotShownParkedOrders { get; set; }
		public bool ShowOrderSource { get; set; }
		public bool ShowOrderType { get; set; }
		public bool ShowOrderSection { get; set; }
		public bool ShowOrderItemPackingType { get; set; }
		public bool ShowQueueCode { get; set; }
		public bool ShowNonRevenuePayments { get; set; }
		public bool ShowCancelledOrders { get; set; }
		public string[] OrderSourceToShow { get; set; }
		public bool HasOldOrdersError { get; set; }

		/// <summary>
		/// Copies each value straight across, and the empty-string initializers run first, so a
		/// null Id, Code or Name on the source still ends up null here; a null bigDto throws on its
		/// first read.
		/// </summary>
		public KvsDataSmall(MiniOrbDataDto bigDto)
		{
			Id = bigDto.Id;
			Code = bigDto.Code;
			Name = bigDto.Name;
			IsActive = bigDto.IsActive;
			OrdersCount = bigDto.OrdersCount;
			ExceptionMessage = bigDto.ExceptionMessage;
			TryCount = bigDto.TryCount;
			NotShownParkedOrders = bigDto.NotShownParkedOrders;
			ShowOrderSource = bigDto.ShowOrderSource;
			ShowOrderType = bigDto.ShowOrderType;
			ShowOrderSection = bigDto.ShowOrderSection;
			ShowOrderItemPackingType = bigDto.ShowOrderItemPackingType;
			ShowQueueCode = bigDto.ShowQueueCode;
			ShowNonRevenuePayments = bigDto.ShowNonRevenuePayments;
			ShowCancelledOrders = bigDto.ShowCancelledOrders;
			// The array is assigned by reference, so changes to its elements show in both objects.
			OrderSourceToShow = bigDto.OrderSourceToShow;
			HasOldOrdersError = bigDto.HasOldOrdersError;
		}

		/// <summary>
		/// Leaves ExceptionMessage and OrderSourceToShow null and the three initialized strings
		/// empty.
		/// </summary>
		public KvsDataSmall() { }
	}
}
