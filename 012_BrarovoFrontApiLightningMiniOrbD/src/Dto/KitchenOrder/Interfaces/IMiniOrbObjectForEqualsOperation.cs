namespace Brarovo.Front.Api.Lightning.MiniOrb.Domain.Dto.KitchenOrder.Interfaces
{
    /// <summary>
    /// Marks the types that MiniOrbExtensions.IsEquals compares list by list.
    /// </summary>
    public interface IMiniOrbObjectForEqualsOperation
    {
    }
}
