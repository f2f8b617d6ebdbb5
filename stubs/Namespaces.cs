// Stand-in for namespaces of the framework and the HIS that the adapter names in a using and takes nothing from.
// An empty namespace does not reach another assembly, so src/ compiles this file into the adapter's own.
namespace Zalribex.Dawn.Core.Exceptions
{
}

namespace Zalribex.Dawn.Core.Common
{
}

namespace Zalribex.HISFC.Models.Base
{
}

namespace Zalribex.FrameWork.Models
{
}
