/*
 * A typed polygon region compared by value. Two regions are equal when the type matches and the
 * vertex lists match point by point in the same order. The constructor copies the vertices into
 * the region's own list, and the hash adds each vertex's hash to the type's.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Xml.Serialization;

namespace QualaZo.LPR.VehicleDetection
{
    [XmlRoot]
    public class ValidationRegion
    {
        public readonly ValidationRegionType ValidationRegionType;
        /// <summary>
        /// The list reference is readonly, but its contents can still change, and any change alters
        /// both equality and the hash.
        /// </summary>
        public readonly List<Point> VertexList = new List<Point>();

        public ValidationRegion() { }
        public ValidationRegion(IReadOnlyList<Point> vertexList, ValidationRegionType validationRegionType)
        {
            if (vertexList != null)
            {
                VertexList.AddRange(vertexList);
            }
            ValidationRegionType = validationRegionType;
        }

        public override bool Equals(object obj)
        {
            ValidationRegion validationRegion = obj as ValidationRegion;
            if (validationRegion != null)
            {
                if (validationRegion.ValidationRegionType != ValidationRegionType)
                {
                    return false;
                }
                if (validationRegion.VertexList.Count != VertexList.Count)
                {
                    return false;
                }
                // Order matters: the same vertices starting at a different index count as unequal.
                for (int iIndex = 0; iIndex < VertexList.Count; ++iIndex)
                {
                    if (validationRegion.VertexList[iIndex] != VertexList[iIndex])
                    {
                        return false;
                    }
                }
                return true;
            }
            return false;
        }

        public override int GetHashCode()
        {
            int hashCode = ValidationRegionType.GetHashCode();
            // Each Point is converted to PointF before hashing. The sum ignores order, which still
            // fits Equals, because equal regions hold the same vertices.
            foreach (PointF point in VertexList)
            {
                hashCode = hashCode + point.GetHashCode();
            }
            return hashCode;
        }
    }
}
