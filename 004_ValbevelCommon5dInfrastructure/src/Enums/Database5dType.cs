/*
 * Supported database engines; Database5dContext and Database5dConstants reject any other value
 * with NotSupportedException.
 */
using System.ComponentModel;

namespace Valbevel.Common5d.Infrastructure.Enums
{
    public enum Database5dType
    {
        [Description("PostgreSQL")]
        Postgres = 0,
        [Description("Microsoft SQL Server")]
        MsSql = 1
    }
}
