namespace Lantedor.Serialization.Core.Reflection
{
    public interface IObjectActivator<out TBase>
    {
        /// <summary>
        /// Instantiate a new object
        /// </summary>
        TBase CreateInstance();
    }

}
