/*
 * Web API parameter binding that builds an array from a single route value instead of the request
 * body. The value named by the parameter has its surrounding brackets stripped, is split on
 * commas, and loses its empty entries. Each remaining entry is converted to T with its
 * TypeDescriptor converter, and the array is set as the parameter value. For T = int, "[1,2,,3]"
 * binds as {1, 2, 3}.
 */
namespace Lantedor.LicensePlateManagement.PlateReader.Api.Integration.Models
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Net.Http;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Web.Http.Controllers;
    using System.Web.Http.Metadata;

    public class SimpleUrlListBinding<T> : HttpParameterBinding
    {
        private readonly string m_parameterName;

        public override bool WillReadBody
        {
            get
            {
                return false;
            }
        }

        public SimpleUrlListBinding(HttpParameterDescriptor paramDesc, string parameterName)
            : base(paramDesc)
        {
            this.m_parameterName = parameterName;
        }

        public override Task ExecuteBindingAsync(ModelMetadataProvider metadataProvider, HttpActionContext actionContext, CancellationToken cancellationToken)
        {
            string strIds = actionContext.Request.GetRouteData().Values[this.m_parameterName].ToString();
            // Trim strips every leading and trailing '[' and ']', so "[[5]]" becomes "5".
            strIds = strIds.Trim('[', ']');

            IEnumerable<string> ids = strIds.Split(',');
            ids = ids.Where(str => !string.IsNullOrEmpty(str));

            IEnumerable<T> idsParsed = ids.Select(strId => (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromString(strId)).ToArray();

            this.SetValue(actionContext, idsParsed);

            // The binding work is synchronous, so an already completed task is returned.
            var tsc = new TaskCompletionSource<object>();
            tsc.SetResult(null);
            return tsc.Task;
        }
    }
}
