/*
 * Holds the drive-thru switches, the park mode reset timeout in seconds, and the nested DTRunner
 * settings.
 */
namespace Brarovo.Front.Api.Lightning.KVS.Domain.Config
{
    public class DriveThru
    {
        public bool PaidInFrontEnable { get; set; }
        public bool StoredInFrontEnable { get; set; }
        public bool ParkingEnable { get; set; }
        public bool CreatedOnPaymentTerminalEnable { get; set; }
        public int ParkModeResetTimeoutInSeconds { get; set; }
        /// <summary>
        /// Has no initializer, so this stays null until assigned.
        /// </summary>
        public DTRunner DTRunner { get; set; }
    }
}
