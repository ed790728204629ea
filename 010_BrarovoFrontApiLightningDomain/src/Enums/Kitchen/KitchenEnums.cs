namespace Brarovo.Front.Api.Lightning.Domain.Enums.Kitchen
{
    public enum ModifierType
    {
        Plus,
        Minus,
        Message,
        Extra,
        Less,
        More,
        Removal,
        Material,
        Predefined,
        PackageTray,
        MODIFIERFOLDER,
        MODIFIROWWITHOUTAMOUNT
    }

    /// <summary>
    /// The first four follow the host's order service types; Delivery and Takeout are the
    /// screen's own kinds.
    /// </summary>
    public enum OrderServiceType
    {
        COMMON_ORDER,
        COURIER,
        DELIVERY_BY_CLIENT,
        DELIVERY_BY_RESTAURANT,
        Delivery,
        Takeout
    }
}
