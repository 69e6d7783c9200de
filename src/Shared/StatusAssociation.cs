/*
 * Names four association states numbered 1 to 4, so the default zero matches none.
 */
using System . Collections . Generic;
using System . Linq;
using System . Text;

namespace Shared
{
    public enum StatusAssociation
    {
        NOT_ASSOSIATED = 1, ASSOSIATING, ASSOSIATED, DIASSOSIATING
    }
}
