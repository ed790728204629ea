/*
 * Adds id, code, name and an active flag to the base Response fields.
 */
namespace Brarovo.Front.Api.Lightning.Domain.Entities
{
	public class ResponseChangeStatus : Response
	{
		public string id { get; set; }
		public string code { get; set; }
		public string name { get; set; }
		public bool isActive { get; set; }
	}
}
