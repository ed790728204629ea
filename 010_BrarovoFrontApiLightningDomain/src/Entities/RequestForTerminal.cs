/*
 * Wraps a single terminal code for a request.
 */
namespace Brarovo.Front.Api.Lightning.Domain.Entities
{
	public class RequestForTerminal
	{
		public string code { get; set; }
	}
}
