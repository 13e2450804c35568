/*
 * Lists severity levels numbered 0 (emergency) through 7 (debug); the trailing aliases reuse
 * values, so Error and ERR equal 3.
 */
using System.Net.Sockets;

namespace Dranono.Utils4
{
    public enum SysLogLevel
    {
        SEV_EMERGENCY,
        SEV_ALERT,
        SEV_CRITICAL,
        SEV_ERROR,
        SEV_WARNING,
        SEV_NOTICE,
        SEV_INFORMATIONAL,
        SEV_DEBUG,
        Critical = SEV_CRITICAL, Error = SEV_ERROR, ERR = SEV_ERROR, WARNING = SEV_WARNING,
    }
}
