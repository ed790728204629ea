/*
 * Defines small settings sections: event-log source and journal names with a debug switch, the
 * pipe's server and connection limits, the out-of-turn overtaking switch with its start order
 * number, and an OutOfTurnSettings class with no members.
 */
namespace Brarovo.Front.Api.Lightning.Domain.Config.SettingTypes
{
    public class EventLogging
    {
        public string SourceName { get; set; }
        public string JournalName { get; set; }
        public bool DebugEventLogging { get; set; }
    }

    /// <summary>
    /// Where a screen finds the plug-in's pipe; ConnectionTimeout is in seconds.
    /// </summary>
    public class Pipes
    {
        public string MainServer { get; set; }
        public int ConnectionTimeout { get; set; }
        public int ConnectionAttempts { get; set; }
    }

    public class OvertakingRulesOutOfTurn
    {
        public bool OvertakingOutOfTurnEnable { get; set; }
        public int OvertakingStartOrderNumber { get; set; }
    }

    public class OutOfTurnSettings
    {
    }
}
