/*
 * Pairs a code with a view mode. CompareTo tests equality: it returns 0 when both strings match
 * under current-culture, case-insensitive comparison, with two nulls counting as a match. It
 * returns -1 for null, another type or any difference; for example, codes "A1" and "a1" match.
 */
using System;

namespace Brarovo.Front.Api.Lightning.KVS.Domain.Entities
{
    public class BumpViewModeData : IComparable, IKvsObjectForEqualsOperation
    {
        #region Properties

        public string Code { get; set; }

        public string ViewMode { get; set; }

        #endregion

        #region Methods

        public int CompareTo(object obj)
        {
            if (obj == null)
            {
                return -1;
            }

            BumpViewModeData viewModeData = obj as BumpViewModeData;
            if (viewModeData == null)
            {
                return -1;
            }

            if (!string.Equals(viewModeData.ViewMode, this.ViewMode, StringComparison.CurrentCultureIgnoreCase)
                || !string.Equals(viewModeData.Code, this.Code, StringComparison.CurrentCultureIgnoreCase))
            {
                return -1;
            }

            return 0;
        }

        #endregion
    }
}
