/*
 * Holds a pipe server name and a Priority; the connector tries lower Priority values first.
 */
namespace Brarovo.MessageChannel.Client.Client
{
    public class ServerInfo
    {
        public ServerInfo(string name, int priority)
        {
            Name = name;
            Priority = priority;
        }

        public string Name { get; }
        public int Priority { get; }
    }
}
