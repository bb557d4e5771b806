/*
 * Declares small capability interfaces for image components: a middle point as coordinates and as
 * a Point, width and height, and classification scores with settable top class, top score and all
 * class probabilities. IComponentForPattern combines all three and adds pattern information.
 */
using System.Collections.Generic;
using System.Drawing;

namespace QualaZo.LPR.Interface
{
    public interface IComponentForPattern : IComponentWithPosition, IComponentWithDimensions, IComponentWithScore
    {
        ComponentPatternInfo PatternInfo { get; }
    }

    public interface IComponentWithDimensions
    {
        int Width { get; }
        int Height { get; }
    }

    public interface IComponentWithPosition
    {
        int XMiddle { get; }
        int YMiddle { get; }
        Point Middle { get; }
    }

    public interface IComponentWithScore
    {
        string FirstClass { get; set; }
        float FirstScore { get; set; }
        IDictionary<string, float> AllClassesProbabilities { get; set; }
    }
}
