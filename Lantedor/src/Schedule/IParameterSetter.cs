using System.Reflection;

namespace Lantedor.Schedule
{
	/// <summary>
	/// Implement this IParameterSetter to pass paramters to methods. Use for background events such as 
	/// for server broadcasts (broadcast AlarmActivatedEvent to all client). Instead of evaluating a 
	/// query everytime and transmitting the evaluated results, we could just pass the queried parameters 
	/// to the client and get the results within the method invoked at the client side(less traffic too)
	/// </summary>
	public interface IParameterSetter
	{
		void reset();
		bool GetParameterValue(ParameterInfo pi, int ParameterLoc,ref object parameter);
	}
}
