/*
 * Verdict of IPlateReaderManager.CheckPolygonValidity on a polygon; Valid is member zero.
 */
namespace QualaZo.Common.Objects.PlateReader.Interface
{
    public enum VehicleDetectionPolygonValidity
    {
        Valid,
        HasVertexOutsideOfContextFov,
        TooFarFromImageBorder,
        TooSmall,
        SelfIntersecting,
        TooFewVertexes
    }
}
