namespace Lantedor.Utils
{
    /// <summary>
    /// Handler called when another instance of the application is started
    /// </summary>
    public delegate void StartupNextInstanceEventHandler(object sender, StartupNextInstanceEventArgs e);
}
