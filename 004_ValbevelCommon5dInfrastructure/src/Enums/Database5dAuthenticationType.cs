/*
 * Choice of Windows or database login authentication, with a display description for each value.
 */
using System.ComponentModel;

namespace Valbevel.Common5d.Infrastructure.Enums
{
    public enum Database5dAuthenticationType
    {
        [Description("Аутентификация Windows")]
        AuthWin = 0,
        [Description("Аутентификация СУБД")]
        AuthDb = 1
    }
}
