using System;

namespace Brarovo.Front.Api.Lightning.Domain.Config.Attributes
{
    /// <summary>
    /// The settings check does not require this property in the file.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class IgnoreCheckAttribute : Attribute
    {
    }

    /// <summary>
    /// The settings check warns when the value is above MaxCount.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class IntMaxValueAttribute : Attribute
    {
        public IntMaxValueAttribute(int maxCount)
        {
            MaxCount = maxCount;
        }

        public int MaxCount { get; }
    }

    /// <summary>
    /// The settings check warns when the text, or each value of a list, is longer than MaxLength.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class StringMaxLengthAttribute : Attribute
    {
        public StringMaxLengthAttribute(int maxLength)
        {
            MaxLength = maxLength;
        }

        public int MaxLength { get; }
    }
}
