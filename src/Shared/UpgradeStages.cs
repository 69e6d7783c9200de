/*
 * Numbers upgrade stages 0 to 4, Download through Undefined, so the default is Download.
 */
using System . Collections . Generic;
using System . Linq;
using System . Text;

namespace Shared
{
    public enum UpgradeStages { Download = 0, Burn, Reset, End, Undefined }
}
