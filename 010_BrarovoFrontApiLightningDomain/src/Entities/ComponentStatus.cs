/*
 * Describes one component's state: title, status text, display color and message lines.
 */
namespace Brarovo.Front.Api.Lightning.Domain.Entities
{
    public class ComponentStatus
    {
        public string Title { get; set; }
        public string Status { get; set; }
        public string Color { get; set; }
        public string[] Messages { get; set; }
    }
}
