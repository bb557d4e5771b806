namespace QualaZo.Common.Utilities.Events
{
    /// <summary>
    /// Marker interface of the listeners an IProvider accepts.
    /// </summary>
    public interface IListener
    {
    }
}
