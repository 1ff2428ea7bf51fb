using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Obdalia.Int.Platform.BSPPlugin;

namespace Obdalia.Int.Platform.BSPSAPB1SL
{
    public partial class BSPSAPB1SL : BSPBasePlugin
    {
    }
}
