namespace Brarovo.Front.Api.Lightning.KVS.Domain.Entities
{
    /// <summary>
    /// Marks the types that KvsExtensions.IsEquals compares list by list; kept apart from the
    /// domain's IObjectForEqualsOperation so the two IsEquals never compete.
    /// </summary>
    public interface IKvsObjectForEqualsOperation
    {
    }
}
