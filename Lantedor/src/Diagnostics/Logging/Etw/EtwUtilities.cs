using System.Diagnostics.Eventing;

namespace Lantedor.Diagnostics.Logging.Etw
{
}
