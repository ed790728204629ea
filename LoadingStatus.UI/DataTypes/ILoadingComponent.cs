namespace LoadingStatus.UI.DataTypes
{
    /// <summary>
    /// One loading step as the loading-status window shows it.
    /// </summary>
    public interface ILoadingComponent
    {
        string Title { get; set; }
        string Status { get; set; }
        string Color { get; set; }
        string[] Messages { get; set; }
    }

    public class LoadingComponent : ILoadingComponent
    {
        public string Title { get; set; }
        public string Status { get; set; }
        public string Color { get; set; }
        public string[] Messages { get; set; }
    }
}
