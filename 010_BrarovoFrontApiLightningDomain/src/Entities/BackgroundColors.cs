namespace Brarovo.Front.Api.Lightning.Domain.Entities
{
    /// <summary>
    /// Статусы KitchenOrder и KitchenOrderItems и их цвета
    /// </summary>
    public static class BackgroundColors
    {
        //не финальный цвет
        public static readonly string BlackColor = "#000000";
        //не финальный цвет
        public static readonly string WhiteColor = "#FFFFFF";
        //приготовлен
        public static readonly string GreenColor = "#90EE90";
        //получен
        public static readonly string DarkGreenColor = "#008000";
        //готовится
        public static readonly string YellowColor = "#FFFF00";
        //на перепросмотре
        public static readonly string PinkColor = "#FFB6C1";
        //отменен
        public static readonly string RedColor = "#FF0000";
        //новый
        public static readonly string PurpleColor = "#ae6cf6";
    }
}
