/*
 * Adds an array of RoutingOrder entries to the base Response fields.
 */
namespace Brarovo.Front.Api.Lightning.Domain.Entities
{
    public class ResponseResult : Response
    {
        public RoutingOrder[] orders { get; set; }
    }
}
