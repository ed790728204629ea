/*
 * Shared result fields: an error flag, message text and an IsKvsError flag.
 */
namespace Brarovo.Front.Api.Lightning.Domain.Entities
{
	public class Response
	{
		public bool error { get; set; }
		public string message { get; set; }
		public bool IsKvsError { get; set; }
	}
}
