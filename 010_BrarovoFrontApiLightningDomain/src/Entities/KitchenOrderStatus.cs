namespace Brarovo.Front.Api.Lightning.Domain.Entities
{
    /// <summary>
    /// The balancer's order status codes, as its routing actions' bumpToStatusCode carries them.
    /// Ready/Cooked are older names of OrderIsServed/OrderIsReady.
    /// </summary>
    public enum KitchenOrderStatus
    {
        New = 0,
        Checked = 1,
        OrderIsReady = 2,
        Cooked = OrderIsReady,
        OrderIsServed = 3,
        Ready = OrderIsServed
    }

    /// <summary>
    /// The balancer's item status codes.
    /// </summary>
    public enum KitchenOrderItemStatus
    {
        New = 0
    }
}
