/*
 * Lists region kinds with UNKNOWN at -1, so an unset value reads as INDOOR.
 */
using System . Collections . Generic;
using System . Linq;
using System . Text;

namespace Shared
{
    public enum SubRegion { UNKNOWN = -1, INDOOR = 0, OUTDOOR = 1, SRD = 2, All = 3 };
}
