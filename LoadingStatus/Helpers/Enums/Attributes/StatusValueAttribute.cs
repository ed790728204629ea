using System;

namespace LoadingStatus.Helpers.Enums.Attributes
{
    /// <summary>
    /// The text and colour a loading status is shown with.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class StatusValueAttribute : Attribute
    {
        public StatusValueAttribute(string text, string color)
        {
            Text = text;
            Color = color;
        }

        public string Text { get; }

        public string Color { get; }
    }
}
