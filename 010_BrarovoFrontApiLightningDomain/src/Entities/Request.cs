/*
 * Carries order and item ids, an integer state, a terminal code and a clear flag.
 */
using System;

namespace Brarovo.Front.Api.Lightning.Domain.Entities
{
	public class Request
	{
		public Guid orderId { get; set; }
		public Guid itemId { get; set; }
		public int state { get; set; }
		public string terminal { get; set; }
		public bool clear { get; set; }
	}
}
