/*
 * Builds a dash-joined text of a mobile host's camera orientations, sorted by their string form.
 * For example, orientations whose text is B and A give "A-B", and an empty list gives an empty
 * string.
 */
using System.Linq;
using System.Text;
using Lantedor.Updater.Shared.Communication.DataContracts;
using Lantedor.Updater.Shared.Enumerations;

namespace Lantedor.Updater.Handlers.Helpers
{
    static internal class CameraOrientationExtension
    {
        public static string ToString(this MobileSharpHost host)
        {
            var orientations = host.CameraOrientations.CameraOrientations
                                .Select(c => c.CameraOrientation)
                                .ToList();

            var sb = new StringBuilder();
            var first = true;

            foreach (var orientation in orientations.OrderBy(o => o.ToString()))
            {
                // The first flag suppresses the separator before the leading item, so the result
                // never starts or ends with a dash.
                if (!first)
                    sb.Append("-");

                sb.Append(orientation);
                first = false;
            }

            return sb.ToString();
        }


    }
}
