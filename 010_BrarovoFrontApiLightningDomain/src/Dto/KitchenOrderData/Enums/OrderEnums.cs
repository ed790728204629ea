namespace Brarovo.Front.Api.Lightning.Domain.Dto.KitchenOrderData.Enums
{
    /// <summary>
    /// An order's state from the balancer's flags (see KitchenOrderData.Status).
    /// </summary>
    public enum OrderStatus
    {
        New,
        Paid,
        Deleted,
        Clear
    }

    /// <summary>
    /// What a terminal may do with an order, read by name from the balancer's routing data.
    /// </summary>
    public enum AccessLevel
    {
        none,
        full
    }
}
