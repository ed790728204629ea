// Stand-in for the host program's plug-in API (Brarovo.Front.Api.Data.*): the kitchen order,
// assortment and terminal types a plug-in reads, with plain classes that hold them. Only the
// members the plug-in calls.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Organization;

namespace Brarovo.Front.Api.Data.Common
{
    public enum EntityEventType
    {
        Updated,
        Removed
    }

    public class EntityChangedEventArgs<T> : EventArgs
    {
        public EntityChangedEventArgs(T entity, EntityEventType eventType)
        {
            Entity = entity;
            EventType = eventType;
        }

        public T Entity { get; }

        public EntityEventType EventType { get; }
    }

    /// <summary>
    /// A value a plug-in stores on an order or item.
    /// </summary>
    public class ExternalDataItem
    {
        public ExternalDataItem(string value, bool isPublic)
        {
            Value = value;
            IsPublic = isPublic;
        }

        public string Value { get; }

        public bool IsPublic { get; }
    }
}

namespace Brarovo.Front.Api.Data.Organization
{
    public interface ITerminal
    {
        Guid Id { get; }
        string Name { get; }
    }

    public enum OrderServiceTypes
    {
        COMMON,
        COURIER,
        DELIVERY_BY_CLIENT,
        DELIVERY_BY_RESTAURANT
    }

    public interface IOrderType
    {
        string Name { get; }
        OrderServiceTypes OrderServiceType { get; }
    }

    public class Terminal : ITerminal
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
    }

    public class OrderType : IOrderType
    {
        public string Name { get; set; }
        public OrderServiceTypes OrderServiceType { get; set; }
    }
}

namespace Brarovo.Front.Api.Data.Organization.Sections
{
    public interface IRestaurantSection
    {
        string Name { get; }
    }

    public interface ITable
    {
        bool IsActive { get; }
        string Name { get; }
        int Number { get; }
        IRestaurantSection RestaurantSection { get; }
    }

    public class RestaurantSection : IRestaurantSection
    {
        public string Name { get; set; }
    }

    public class Table : ITable
    {
        public bool IsActive { get; set; } = true;
        public string Name { get; set; }
        public int Number { get; set; }
        public RestaurantSection RestaurantSection { get; set; }
        IRestaurantSection ITable.RestaurantSection => RestaurantSection;
    }
}

namespace Brarovo.Front.Api.Data.Dto
{
    /// <summary>
    /// What the host's combo comments count: a count of 0 marks a combo's modifier line.
    /// </summary>
    public static class ComboInfoDto
    {
        public const int ComboModifier = 0;
    }
}

namespace Brarovo.Front.Api.Data.Assortment
{
    public interface IProduct
    {
        Guid Id { get; }
        string Name { get; }
        string FullName { get; }
        string KitchenName { get; }
        string Number { get; }
        string FastCode { get; }
    }

    public interface IProductGroup
    {
        Guid Id { get; }
        string Name { get; }
        string Number { get; }
        string FastCode { get; }
        Color? BackgroundColor { get; }
    }

    public interface IProductSize
    {
        string Name { get; }
        int MenuIndex { get; }
        string KitchenName { get; }
    }

    public interface IChildModifier
    {
        IProduct Product { get; }
        int DefaultAmount { get; }
        bool AmountIndependentOfParentAmount { get; }
    }

    public interface IGroupModifier
    {
        IProductGroup ProductGroup { get; }
        IReadOnlyList<IChildModifier> Items { get; }
    }

    public class Product : IProduct
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public string FullName { get; set; }
        public string KitchenName { get; set; }
        public string Number { get; set; }
        public string FastCode { get; set; }
    }

    public class ProductGroup : IProductGroup
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public string Number { get; set; }
        public string FastCode { get; set; }
        public Color? BackgroundColor { get; set; }
    }

    public class ChildModifier : IChildModifier
    {
        public IProduct Product { get; set; }
        public int DefaultAmount { get; set; }
        public bool AmountIndependentOfParentAmount { get; set; }
    }

    public class GroupModifier : IGroupModifier
    {
        public IProductGroup ProductGroup { get; set; }
        public IReadOnlyList<IChildModifier> Items { get; set; }
    }

    public class ProductSize : IProductSize
    {
        public string Name { get; set; }
        public int MenuIndex { get; set; }
        public string KitchenName { get; set; }
    }
}

namespace Brarovo.Front.Api.Data.Kitchen
{
    using Brarovo.Front.Api.Data.Organization.Sections;

    public interface IKitchen
    {
        string Name { get; }
    }

    public interface IKitchenComment
    {
        string Comment { get; }
    }

    public interface IKitchenOrderCookingItem
    {
        Guid Id { get; }
        Guid BaseOrderItemId { get; }
        bool Deleted { get; }
        IProductSize Size { get; }
        DateTime PrintTime { get; }
        IKitchen Kitchen { get; }
        IKitchenComment Comment { get; }
        IProduct Product { get; }
        decimal Amount { get; }
    }

    public interface IKitchenOrderZeroAmountModifierData
    {
        IProduct Product { get; }
    }

    public interface IKitchenOrderModifierItem : IKitchenOrderCookingItem
    {
        bool IsSeparate { get; }
        string Number { get; }
    }

    public interface IKitchenOrderProductItem : IKitchenOrderCookingItem
    {
        IReadOnlyList<IKitchenOrderModifierItem> Modifiers { get; }
        IReadOnlyList<IKitchenOrderZeroAmountModifierData> ZeroAmountModifiersData { get; }
        Guid EntryId { get; }
        Guid? ParentEntryId { get; }
        bool IsSeparate { get; }
    }

    public interface IKitchenOrderCompoundItem : IKitchenOrderCookingItem
    {
    }

    public interface IKitchenOrder
    {
        Guid Id { get; }
        Guid BaseOrderId { get; }
        int Number { get; }
        string ExternalNumber { get; }
        string OriginName { get; }
        bool IsExternal { get; }
        int Revision { get; }
        int CookingPriority { get; }
        Guid? GroupKitchenOrderId { get; }
        IReadOnlyList<IKitchenOrderCookingItem> Items { get; }
        ITable Table { get; }
        IOrderType OrderType { get; }
    }

    public class Kitchen : IKitchen
    {
        public string Name { get; set; }
    }

    public class KitchenComment : IKitchenComment
    {
        public string Comment { get; set; }
    }

    /// <summary>
    /// What dish lines and modifiers have in common.
    /// </summary>
    public abstract class KitchenOrderCookingItem : IKitchenOrderCookingItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid BaseOrderItemId { get; set; } = Guid.NewGuid();
        public bool Deleted { get; set; }
        public ProductSize Size { get; set; }
        public DateTime PrintTime { get; set; } = DateTime.Now;
        public Kitchen Kitchen { get; set; }
        public KitchenComment Comment { get; set; }
        public Product Product { get; set; }
        public decimal Amount { get; set; } = 1;

        IProductSize IKitchenOrderCookingItem.Size => Size;
        IKitchen IKitchenOrderCookingItem.Kitchen => Kitchen;
        IKitchenComment IKitchenOrderCookingItem.Comment => Comment;
        IProduct IKitchenOrderCookingItem.Product => Product;
    }

    /// <summary>
    /// A dish line of an order, with its modifiers.
    /// </summary>
    public class KitchenOrderProductItem : KitchenOrderCookingItem, IKitchenOrderProductItem
    {
        public List<KitchenOrderModifierItem> Modifiers { get; set; } = new List<KitchenOrderModifierItem>();
        public Guid EntryId { get; set; } = Guid.NewGuid();
        public Guid? ParentEntryId { get; set; }
        public bool IsSeparate { get; set; }

        IReadOnlyList<IKitchenOrderModifierItem> IKitchenOrderProductItem.Modifiers => Modifiers.Cast<IKitchenOrderModifierItem>().ToList();
        IReadOnlyList<IKitchenOrderZeroAmountModifierData> IKitchenOrderProductItem.ZeroAmountModifiersData =>
            Array.Empty<IKitchenOrderZeroAmountModifierData>();
    }

    public class KitchenOrderModifierItem : KitchenOrderCookingItem, IKitchenOrderModifierItem
    {
        public bool IsSeparate { get; set; }
        public string Number => Product?.Number;
    }

    public class KitchenOrder : IKitchenOrder
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid BaseOrderId { get; set; } = Guid.NewGuid();
        public int Number { get; set; }
        public string ExternalNumber { get; set; }
        public string OriginName { get; set; }
        public bool IsExternal { get; set; }
        public int Revision { get; set; }
        public int CookingPriority { get; set; }
        public Guid? GroupKitchenOrderId { get; set; }
        public List<KitchenOrderProductItem> Items { get; set; } = new List<KitchenOrderProductItem>();
        public Table Table { get; set; }
        public OrderType OrderType { get; set; } = new OrderType { Name = "Зал" };

        IReadOnlyList<IKitchenOrderCookingItem> IKitchenOrder.Items => Items.Cast<IKitchenOrderCookingItem>().ToList();
        ITable IKitchenOrder.Table => Table;
        IOrderType IKitchenOrder.OrderType => OrderType;
    }
}
