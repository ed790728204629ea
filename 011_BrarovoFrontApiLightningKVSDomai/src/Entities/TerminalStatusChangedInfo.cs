/*
 * Groups a status string, an optional error and a list of per-terminal active flags into one
 * object.
 */
using System.Collections.Generic;

namespace Brarovo.Front.Api.Lightning.KVS.Domain.Entities
{
    public class TerminalStatusChangedInfo
    {
        public string status { get; set; }

        public TerminalStatusChangedError error { get; set; }

        public List<TerminalStatusChanged> terminalStatuses { get; set; }
        
    }
}
