using System;

namespace Lantedor.Schedule
{
	public interface IMethodCall
	{
		//property implementation
		ParameterSetterList ParamList { get;}

		//synchron method execution: these methods may throw exception in any case even testmode
		object Execute();
		object Execute(IParameterSetter Params);

		//callback: these method will not throw any exception
		void EventHandler(object obj, System.EventArgs e);

		//asynchron method execution: these methods may throw exception in any case even testmode
		IAsyncResult BeginExecute(AsyncCallback callback, object obj);
		IAsyncResult BeginExecute(IParameterSetter Params, AsyncCallback callback, object obj);
	}
}
