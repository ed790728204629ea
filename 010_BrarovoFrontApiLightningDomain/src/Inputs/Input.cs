/*
 * Empty marker classes: Initialized and GraphicClosing differ from Input only by type.
 */
namespace Brarovo.Front.Api.Lightning.Domain.Inputs
{
	public class Input
	{
	}

	public class Initialized : Input
	{
	}

	public class GraphicClosing : Input
	{
	}
}
