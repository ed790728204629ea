/*
 * Dapper handler that stores Guid values as text: parameters get the Guid's string form, and
 * values that are read back are parsed into a Guid.
 */
using System;
using System.Data;
using Dapper;

namespace Brarovo.Front.Api.LightningKVS.Services.DataBase.Sqlite
{
    /// <summary>
    /// Guids are stored as text.
    /// </summary>
    public class GuidStringTypeHandler : SqlMapper.TypeHandler<Guid>
    {
        public override void SetValue(IDbDataParameter parameter, Guid value) => parameter.Value = value.ToString();

        /// <summary>
        /// Non-string or malformed values throw.
        /// </summary>
        public override Guid Parse(object value) => Guid.Parse((string)value);
    }
}
