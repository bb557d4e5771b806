using QualaZo.LPR.Interface;

namespace QualaZo.LPR.Interface.ReadStrategy
{
    /// <summary>
    /// Called when there is a potential plate to be read.
    /// </summary>
    /// <param name="pPlateInfo">Provides potential plate information used by the read strategy.</param>
    public delegate void PlateChangedHandler(PlateInfo pPlateInfo);

    /// <summary>
    /// Called when a plate is removed from the processing queue and no longer under consideration.
    /// </summary>
    /// <param name="plateInfo">Identifies the PlateInfo being removed from consideration.</param>
    public delegate void PlateOutOfQueueHandler(PlateInfo plateInfo);
}
