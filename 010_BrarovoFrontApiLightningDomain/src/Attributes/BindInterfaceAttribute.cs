using System;

namespace Brarovo.Front.Api.Lightning.Domain.Attributes
{
    /// <summary>
    /// Marks a service class that is used through its interface.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class BindInterfaceAttribute : Attribute
    {
    }
}
