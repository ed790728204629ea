/*
 * Holds one stored fiscal record whose CompareTo works as a match test, returning 0 or -1 and
 * never a positive value.
 */
using System;

namespace Brarovo.Front.Api.Lightning.KVS.Domain.Entities
{
    public class FiscalState : IComparable<FiscalState>, ISqliteEntity
    {
        public Guid Id { get; set; } = Guid.NewGuid();

        public DateTime TimeCreated { get; set; }

        public string type { get; set; }

        public DateTime date { get; set; }

        public int CompareTo(FiscalState other)
        {
            if (other == null)
            {
                return -1;
            }

            // Only the time of day is compared, so 09:30:00 on two different days gives 0, while
            // any nonzero gap in seconds, including fractions, gives -1.
            if (!String.Equals(type, other.type, StringComparison.CurrentCultureIgnoreCase) ||
                Math.Abs(date.TimeOfDay.TotalSeconds - other.date.TimeOfDay.TotalSeconds) > 0)
            {
                return -1;
            }

            return 0;
        }
    }
}
