namespace Brarovo.Front.Api.Lightning.Domain.Entities
{
    /// <summary>
    /// Marks the types that Helpers.Extensions.IsEquals compares list by list.
    /// </summary>
    public interface IObjectForEqualsOperation
    {
    }

    /// <summary>
    /// Marks what a bump updates: the stored bump info or the balancer's order data.
    /// </summary>
    public interface IBumpActionInfo
    {
    }
}
