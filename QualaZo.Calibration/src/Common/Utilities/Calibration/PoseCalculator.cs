using System;
using System.Collections.Generic;
using System.Linq;
using QualaZo.Common.Utilities.Geometry;
using QualaZo.Common.Utilities.MathUtilities;

namespace QualaZo.Common.Utilities.Calibration
{
    /// <summary>
    /// Stores functions that aim at calculating the object pose relative to the camera,
    /// from the coordinates of points of this object,
    /// based of paper "Determining the Camera Orientation from the
    /// Perspective of 3 Coplanar Points" (2013)
    /// http://www.spie.org/conferences/calls/14/ei/doc/p14-paper-16.pdf
    /// </summary>
    public class PoseCalculator
    {
        #region algorithm straight from the paper

        #region auxiliary functions
        /// <summary>
        /// Computes the square of an input double. 
        /// Useful to simplify formulae, obfuscating code a little less than: value * value.
        /// </summary>
        /// <param name="value">Value to compute the square of.</param>
        /// <returns>Returns the square of the value.</returns>
        private static double Sqr(double value)
        {
            return value * value;
        }

        /// <summary>
        /// Computes the cube of an input double.
        /// Useful to simplify formulae, obfuscating code a little less than: value * value * value.
        /// </summary>
        /// <param name="value">Value to compute the cube of.</param>
        /// <returns>Returns the cube of the value.</returns>
        private static double Cube(double value)
        {
            return value * value * value;
        }

        /// <summary>
        /// Computes the cubic root of an input double.
        /// Works for negative values, in which case, it actually returns -CubicRoot(-value).
        /// </summary>
        /// <param name="value">Value to compute the cubic root of.</param>
        /// <returns>Returns the cubic root of the value.</returns>
        private static double CubicRoot(double value)
        {
            double temp = Math.Sign(value);
            return temp * Math.Pow(temp * value, 1 / 3.0);
        }

        /// <summary>
        /// Computes the cosine of the angle between two rays leaving focal points
        /// passing through the two focal points.
        /// </summary>
        /// <param name="focalPoint1">Focal point relative to camera frame on the first ray.</param>
        /// <param name="focalPoint2">Focal point relative to camera frame on the second ray.</param>
        /// <returns>Returns the cosine of the angle between the two rays passing through the focal points.</returns>
        private static double CosAngleBetweenRays(Point3d focalPoint1, Point3d focalPoint2)
        {
            // ||PA||^2
            double squarePA = focalPoint1.ToVector().NormSquare;
            // ||PB||^2
            double squarePB = focalPoint2.ToVector().NormSquare;
            // ||AB||^2
            double squareAB = (focalPoint2 - focalPoint1).NormSquare;
            return (-(squareAB - squarePA - squarePB)) / (2 * Math.Sqrt(squarePA * squarePB));
        }

        /// <summary>
        /// Finds the roots of the 4th degree polynomial: a  x^4 + b  x^3 + c  x^2 + d  x + e  ==  0.
        /// </summary>
        /// <param name="a">Parameter of x^4.</param>
        /// <param name="b">Paaram of x^3.</param>
        /// <param name="c">Parameter of x^2.</param>
        /// <param name="d">Parameter of x.</param>
        /// <param name="e">Independent parameter.</param>
        /// <returns>Returns a list of the 0-4 roots of the quartic.</returns>
        private static IEnumerable<double> FindRootsQuadric(double a, double b, double c, double d, double e)
        {
            // normalized coefficients
            double nc = -3 * Sqr(b) / (8 * Sqr(a)) + c / a;
            double nd = Cube(b) / (8 * Cube(a)) - b * c / (2 * Sqr(a)) + d / a;
            double ne = -3 * Sqr(Sqr(b)) / (256 * Sqr(Sqr(a))) + c * Sqr(b) / (16 * Cube(a)) - b * d / (4 * Sqr(a)) + e / a;

            double rNormalized = -b / (4 * a);

            // compute the roots, from the normalized parameters
            List<double> res = new List<double>();
            // if solving biquadratic
            if (nd == 0)
            {
                double discriminant = Sqr(nc) - 4 * ne;
                if (discriminant < 0)
                {
                    return res;
                }
                double sqrtDiscriminant = Math.Sqrt(discriminant);
                double u1 = (-nc + sqrtDiscriminant) / 2;
                double u2 = (-nc - sqrtDiscriminant) / 2;
                if (Math.Abs(u1) <= 1e-7 * Math.Abs(nc))
                {
                    res.Add(rNormalized); // avoids small instability problems with sqrt
                }
                else if (u1 > 0)
                {
                    double sqrtU1 = Math.Sqrt(u1);
                    res.Add(rNormalized + sqrtU1);
                    res.Add(rNormalized - sqrtU1);
                }

                if (Math.Abs(u2) <= 1e-7 * Math.Abs(nc))
                {
                    res.Add(rNormalized);  // avoids small instability problems with sqrt
                }
                else if (u2 >= 0)
                {
                    double sqrtU2 = Math.Sqrt(u2);
                    res.Add(rNormalized + sqrtU2);
                    res.Add(rNormalized - sqrtU2);
                }
            }
            else
            {
                double p = -Sqr(nc) / 12 - ne;
                double q = -Cube(nc) / 108 + nc * ne / 3 - Sqr(nd) / 8;
                double bigD = Sqr(q) / 4 + Cube(p) / 27;
                double z0;
                if (bigD < 0)
                {
                    // three real roots of the resolvent cubic: take the largest one with the trigonometric form
                    double m = 2 * Math.Sqrt(-p / 3);
                    double cosArg = Math.Max(-1.0, Math.Min(1.0, 3 * q / (p * m)));
                    z0 = -5 / 6.0 * nc + m * Math.Cos(Math.Acos(cosArg) / 3);
                }
                else
                {
                    double tPow3 = CubicRoot(-q / 2 + Math.Sqrt(bigD));
                    z0 = -5 / 6.0 * nc + tPow3 - (tPow3 != 0 ? p / (3 * tPow3) : CubicRoot(q));
                }
                double delta = nc + 2 * z0;
                if (delta <= 0)
                {
                    // makes sure that if there is a solution, it is real (correspond to real roots of original equation)
                    return res;
                }
                double sqrtDelta = Math.Sqrt(delta);
                double onePlusTwoZeroPlusThree = 3 * nc + 2 * z0;
                double twoDtemp = 2 * nd / sqrtDelta;
                double b1 = -(onePlusTwoZeroPlusThree + twoDtemp);
                double b2 = -(onePlusTwoZeroPlusThree - twoDtemp);

                if (Math.Abs(b1) <= 1e-7 * Math.Abs(onePlusTwoZeroPlusThree))
                {
                    res.Add(rNormalized + sqrtDelta / 2); // avoids small instability problems with sqrt
                }
                else if (b1 > 0)
                {
                    double sqrtB1 = Math.Sqrt(b1);
                    res.Add(rNormalized + (sqrtDelta - sqrtB1) / 2);
                    res.Add(rNormalized + (sqrtDelta + sqrtB1) / 2);
                }

                if (Math.Abs(b2) <= 1e-7 * Math.Abs(onePlusTwoZeroPlusThree))
                {
                    res.Add(rNormalized - sqrtDelta / 2); // avoids small instability problems with sqrt
                }
                else if (b2 >= 0)
                {
                    double sqrtB2 = Math.Sqrt(b2);
                    res.Add(rNormalized + (-sqrtDelta - sqrtB2) / 2);
                    res.Add(rNormalized + (-sqrtDelta + sqrtB2) / 2);
                }
            }

            return res;
        }

        #endregion

        #region main algorithm

        /// <summary>
        /// Calculates all possible poses of the camera relative to object.
        /// This is a straight implementation of the algorithm described in this paper:
        /// Determining the Camera Orientation from the Perspective of 3 Coplanar Points 
        /// (see link below)
        /// http://www.spie.org/conferences/calls/14/ei/doc/p14-paper-16.pdf
        /// </summary>
        /// <param name="calibrationParameters">Parameters of camera calibration.</param>
        /// <param name="imagePoints">Contains three image points, corresponding to the images of the three object points.</param>
        /// <param name="objectPoints">Contains three planar object points, whose relative distances are assumed to be known.</param>
        /// <returns>Returns a list of all possible poses of camera relative to object</returns>
        public static List<PoseCameraToObject> CalculatePose3Points(CalibrationParameters calibrationParameters, Point2d[] imagePoints, Point3d[] objectPoints)
        {
            if (imagePoints.Length != objectPoints.Length)
            {
                throw new System.Exception("Should have same number of points in world and in image.");
            }

            if (imagePoints.Length != 3)
            {
                throw new System.Exception("This function works with 3 points.");
            }

            foreach (var wP in objectPoints)
            {
                if (wP.Z != 0)
                {
                    throw new System.Exception("Only algorithm supported for now: all object points are coplanar with Z=0");
                }
            }

            Point3d[] imagePointsFromFocalPlane = new Point3d[imagePoints.Length];
            for (int pointIdx = 0; pointIdx < imagePoints.Length; pointIdx++)
            {
                imagePointsFromFocalPlane[pointIdx] = calibrationParameters.ImageToFocalPlane(imagePoints[pointIdx]);
            }

            var v_AB = objectPoints[1] - objectPoints[0]; // vector
            var v_AC = objectPoints[2] - objectPoints[0]; // vector
            var v_BC = objectPoints[2] - objectPoints[1]; // vector

            // Squared norms
            double squareNormABVec = v_AB.NormSquare; // vector
            double squareNormACVec = v_AC.NormSquare; // vector
            double squareNormBCVec = v_BC.NormSquare; // vector


            double normABVec = Math.Sqrt(squareNormABVec);
            double normACVec = Math.Sqrt(squareNormACVec);

            var cosAngle_AB_AC = CosAngleBetweenRays(imagePointsFromFocalPlane[0], imagePointsFromFocalPlane[1]);
            var cosAngle_AB_AD = CosAngleBetweenRays(imagePointsFromFocalPlane[0], imagePointsFromFocalPlane[2]);
            var cosAngle_AC_AD = CosAngleBetweenRays(imagePointsFromFocalPlane[1], imagePointsFromFocalPlane[2]);

            var N = squareNormBCVec / squareNormABVec;
            var M = squareNormBCVec / squareNormACVec;

            System.Func<double, double> quarticCoefficientOfXPow4 = delegate (double x) {
                return
                    Sqr(M * N - M - N)
                    -
                    4 * M * N * Sqr(cosAngle_AC_AD);
            };

            System.Func<double, double> quarticCoefficientOfXPow3 = delegate (double x) {
                return
                    4 * (M * N - M - N) * N * (1 - M) * cosAngle_AB_AC
                    +
                    4 * M * cosAngle_AC_AD * ((M * N + N - M) * cosAngle_AB_AD + 2 * N * cosAngle_AB_AC * cosAngle_AC_AD);
            };


            System.Func<double, double> quarticCoefficientOfXPow2 = delegate (double x) {
                return
                    Sqr(2 * N * (1 - M) * cosAngle_AB_AC)
                    +
                    2 * (M * N + M - N) * (M * N - M - N)
                    +
                    4 * M * ((M - N) * Sqr(cosAngle_AC_AD) + (1 - N) * M * Sqr(cosAngle_AB_AD) - 2 * N * (1 + M) * cosAngle_AB_AC * cosAngle_AB_AD * cosAngle_AC_AD);
            };


            System.Func<double, double> quarticCoefficientOfX = delegate (double x) {
                return
                    4 * (M * N + M - N) * N * (1 - M) * cosAngle_AB_AC
                    +
                    4 * M * ((M * N - M + N) * cosAngle_AB_AD * cosAngle_AC_AD + 2 * M * N * cosAngle_AB_AC * Sqr(cosAngle_AB_AD));
            };


            System.Func<double, double> quarticIndependentCoefficient = delegate (double x) {
                return
                    Sqr(M * N + M - N)
                    -
                    4 * Sqr(M) * N * Sqr(cosAngle_AB_AD);
            };

            IEnumerable<double> possibleCosAngleOAandOB = FindRootsQuadric(
                    quarticCoefficientOfXPow4(0),
                    quarticCoefficientOfXPow3(0),
                    quarticCoefficientOfXPow2(0),
                    quarticCoefficientOfX(0),
                    quarticIndependentCoefficient(0));
            
            List<PoseCameraToObject> possiblePoses = new List<PoseCameraToObject>();

            foreach (var cosAngleOAandOB in possibleCosAngleOAandOB)
            {
                if (cosAngleOAandOB <= 0)
                {
                    continue;
                }
                // Now, derive the three dimensions of tetrahedron OABC
                // we have cos(a) with a = angle<>(OA, OB)
                // we have ||OA||
                // compute ||OB||
                var denominatorTerm = 1 - 2 * cosAngleOAandOB * cosAngle_AB_AC + Sqr(cosAngleOAandOB);
                if (denominatorTerm <= 0)
                {
                    continue; // this solution isn't valid (no such triangle exist: degenerated cases with no height)
                }
                var normOB = normABVec / Math.Sqrt(denominatorTerm);
                var normOA = cosAngleOAandOB * normOB;

                // coefficients of the two equations giving the second unknown
                double firstSquareCoefficient = 1 - M;
                double firstLinearCoefficient = 2 * (M * cosAngle_AB_AD - cosAngleOAandOB * cosAngle_AC_AD);
                double firstConstantCoefficient = Sqr(cosAngleOAandOB) - M;
                double secondLinearCoefficient = 2 * (-cosAngleOAandOB * cosAngle_AC_AD);
                double secondConstantCoefficient = Sqr(cosAngleOAandOB) * (1 - N) + 2 * cosAngleOAandOB * N * cosAngle_AB_AC - N;
                double determinant = firstSquareCoefficient * secondConstantCoefficient - firstConstantCoefficient;

                bool isDegenerate = false;
                if (Math.Abs(firstSquareCoefficient) < 1e-5 && Math.Abs(firstConstantCoefficient) < 1e-5 * M)
                {
                    isDegenerate = true;
                }
                else if (Math.Abs(determinant) < 1e-5 * Math.Max(Math.Abs(firstSquareCoefficient * secondConstantCoefficient), Math.Abs(firstConstantCoefficient)))
                {
                    isDegenerate = true;
                }

                // in the degenerate case, both roots of the quadratic in the second unknown are tried
                double rootSign = -1;
                bool isLastTry = false;
                while (!isLastTry)
                {
                    isLastTry = true;
                    double cosAngleOAandOC;
                    if (!isDegenerate)
                    {
                        cosAngleOAandOC = (secondLinearCoefficient * firstConstantCoefficient - firstLinearCoefficient * secondConstantCoefficient) / determinant;
                    }
                    else
                    {
                        double discriminant = Sqr(cosAngle_AB_AD) + (squareNormACVec - Sqr(normOB)) / Sqr(normOB);
                        if (discriminant < 0)
                        {
                            continue;
                        }
                        cosAngleOAandOC = cosAngle_AB_AD + rootSign * Math.Sqrt(discriminant);
                        if (rootSign < 0)
                        {
                            isLastTry = false;
                            rootSign *= -1;
                        }
                        // the solution must respect the length of BC
                        if (Math.Abs(Sqr(normOA) + Sqr(cosAngleOAandOC) * Sqr(normOB) - 2 * Sqr(normOB) * cosAngleOAandOB * cosAngleOAandOC * cosAngle_AC_AD - squareNormBCVec) > 1e-5 * squareNormBCVec)
                        {
                            continue;
                        }
                    }

                    if (cosAngleOAandOC <= 0)
                    {
                        continue;
                    }

                    var distanceOC = cosAngleOAandOC * normOB;

                    // compute ||OC|| using cos(bOC) = cosBOC, cosAOC and cosBOC^2+sin(bOC)^2 = 1
                    var cosBOC = (squareNormABVec + Sqr(normOB) - Sqr(normOA)) / (2 * normABVec * normOB);

                    var normOC = normOB * cosBOC;

                    // compute the position of B, as intersection of bounding sphere of AB with known OB length.
                    Point3d beta = objectPoints[0] + normOC / v_AB.Norm * v_AB;

                    // compute the unknown point as the intersection of bounding sphere of OC with known OC length and bounding sphere of AC of known AC length.
                    var cosAOC = (squareNormACVec + Sqr(normOB) - Sqr(distanceOC)) / (2 * normACVec * normOB);
                    var normOCPrime = normOB * cosAOC;

                    Point3d gamma = objectPoints[0] + normOCPrime / v_AC.Norm * v_AC;


                    // compute the intersection of the triple of bounding spheres.
                    var matrix = new MathUtilities.Matrix(2, 2);
                    matrix[0, 0] = -v_AB.Y;
                    matrix[0, 1] = v_AC.Y;
                    matrix[1, 0] = v_AB.X;
                    matrix[1, 1] = -v_AC.X;

                    double[] vector = {
                        -beta.X + gamma.X,
                        -beta.Y + gamma.Y,
                    };

                    var matrixSolutions = MathUtilities.Matrix.Inverse(matrix) * vector;

                    Point3d alpha = new Point3d(
                        beta.X - matrixSolutions[0] * v_AB.Y,
                        beta.Y + matrixSolutions[0] * v_AB.X,
                        0);

                    // compute O
                    var dAlphaO = (objectPoints[0] - alpha).NormSquare;
                    var deltaXY = Math.Sqrt(Sqr(normOB) - dAlphaO);
                    Point3d pointO = new Point3d(alpha.X, alpha.Y, -deltaXY);
                    PoseCameraToObject pose = new PoseCameraToObject(pointO.ToVector());


                    var db = imagePointsFromFocalPlane[0].ToVector().Norm;
                    var dc = imagePointsFromFocalPlane[1].ToVector().Norm;
                    var dd = imagePointsFromFocalPlane[2].ToVector().Norm;

                    var db_0 = objectPoints[0] - pointO;
                    var dc_0 = objectPoints[1] - pointO;
                    var dd_0 = objectPoints[2] - pointO;

                    // compute rotations, along the normal to the plane to ensure A', B', and C' are in the possible plane
                    // Compute A rotated in MarkerPlane from Alpha
                    Vector3d tempA = db * (db_0 / db_0.Norm);
                    Vector3d tempB = dc * (dc_0 / dc_0.Norm);
                    Vector3d tempC = dd * (dd_0 / dd_0.Norm);
                    Vector3d ecd1 = tempB - tempA;
                    Vector3d ecd2 = tempC - tempA;

                    Vector3d normalToPlaneWithABC = Math.Sign(Vector3d.CrossProduct(v_AB, v_AC).Z) * Vector3d.CrossProduct(ecd1, ecd2);
                    normalToPlaneWithABC /= normalToPlaneWithABC.Norm;

                    double angleBetweenNormals = Math.Acos(normalToPlaneWithABC.Z);

                    MathUtilities.Matrix rotationMatrixCameraToObjectAlongPlanNormals = Matrix.BuildRotationMatrixAxisAngle(Vector3d.CrossProduct(new Vector3d(0, 0, 1), normalToPlaneWithABC), angleBetweenNormals);

                    pose.MoveCamera(rotationMatrixCameraToObjectAlongPlanNormals);

                    // ensure it gives the right orientation for plane
                    // compute Alpha in the focal plane
                    Vector3d baseAlphaInPlane = calibrationParameters.FocalDistance * normalToPlaneWithABC;
                    var db_1 = tempA - baseAlphaInPlane;
                    var dc_1 = tempB - baseAlphaInPlane;
                    var dd_1 = tempC - baseAlphaInPlane;

                    var xDist = db_1.NormSquare;
                    var yDist = dc_1.NormSquare;
                    var zDist = dd_1.NormSquare;

                    var lDistRef = imagePointsFromFocalPlane[0];
                    var imageBoundDistRef = db_1;
                    var distRef = xDist;
                    if (yDist > distRef)
                    {
                        lDistRef = imagePointsFromFocalPlane[1];
                        imageBoundDistRef = dc_1;
                        distRef = yDist;
                    }
                    if (zDist > distRef)
                    {
                        lDistRef = imagePointsFromFocalPlane[2];
                        imageBoundDistRef = dd_1;
                    }

                    var distToPlaneImageInPlanningRef = pose.RotateObjectToCamera(imageBoundDistRef);
                    var angleToPlaneImage = Math.Atan2(distToPlaneImageInPlanningRef.Y, distToPlaneImageInPlanningRef.X);
                    var angleDistToImageLeftEightFirstRef = Math.Atan2(lDistRef.Y, lDistRef.X) - angleToPlaneImage;
                    pose.MoveCamera(Matrix.BuildRotationMatrixZ(-angleDistToImageLeftEightFirstRef));

                    possiblePoses.Add(pose);
                }
            }

            return possiblePoses;

        }

        #endregion

        #endregion

        #region another algorithm
        /// <summary>
        /// Calculates the pose of the camera relative to object.
        /// This is an implementation of an algorithm used to calibrate domes described in this paper:
        /// http://wccp.csail.mit.edu/partIII-2-4.html
        /// </summary>
        /// <param name="calibrationParameters">Parameters of camera calibration.</param>
        /// <param name="imagePoints">Contains four image points, corresponding to the images of the four object points.</param>
        /// <param name="objectPoints">Contains four planar object points, whose relative distances are assumed to be known.</param>
        /// <returns>Returns the pose of camera relative to object</returns>
        public static PoseCameraToObject CalculatePose4Points(CalibrationParameters calibrationParameters, Point2d[] imagePoints, Point3d[] objectPoints)
        {
            if (imagePoints.Length != objectPoints.Length)
            {
                throw new System.Exception("Should have same number of points in world and in image.");
            }

            if (imagePoints.Length != 4)
            {
                throw new System.Exception("This function works with 4 points.");
            }

            foreach (var wP in objectPoints)
            {
                if (wP.Z != 0)
                {
                    throw new System.Exception("Only algorithm supported for now: all object points are coplanar with Z=0");
                }
            }

            Point3d[] imagePointsFromFocalPlane = new Point3d[imagePoints.Length];
            for (int pointIdx = 0; pointIdx < imagePoints.Length; pointIdx++)
            {
                imagePointsFromFocalPlane[pointIdx] = calibrationParameters.ImageToFocalPlane(imagePoints[pointIdx]);
            }

            MathUtilities.Matrix matrixA = new MathUtilities.Matrix(3, 3);
            MathUtilities.Matrix matrixB = new MathUtilities.Matrix(3, 3);
            for (int i = 0; i < 3; i++)
            {
                matrixA[i, 0] = objectPoints[i].X;
                matrixA[i, 1] = objectPoints[i].Y;
                matrixA[i, 2] = 1;
                matrixB[i, 0] = imagePointsFromFocalPlane[i].X;
                matrixB[i, 1] = imagePointsFromFocalPlane[i].Y;
                matrixB[i, 2] = 1;
            }
            double[] X = { objectPoints[3].X, objectPoints[3].Y, 1 };
            double[] x = { imagePointsFromFocalPlane[3].X, imagePointsFromFocalPlane[3].Y, 1 };


            MathUtilities.Matrix A = MathUtilities.Matrix.Inverse(matrixA);
            MathUtilities.Matrix B = MathUtilities.Matrix.Transpose(MathUtilities.Matrix.Inverse(matrixB));
            double[] Bx = B * x;
            double[] BTx = MathUtilities.Matrix.Transpose(A) * X;
            double kx1 = Bx[0];
            double ky1 = Bx[1];
            double l1 = Bx[2];
            double kx2 = BTx[0];
            double ky2 = BTx[1];
            double l2 = BTx[2];

            double ax = kx1 * l2 / (kx2 * l1);
            double ay = ky1 * l2 / (ky2 * l1);

            MathUtilities.Matrix C = new MathUtilities.Matrix(3, 3);
            C[0, 0] = ax;
            C[1, 1] = ay;
            C[2, 2] = 1;
            MathUtilities.Matrix R1 = MathUtilities.Matrix.Transpose(A * C * matrixB);
            MathUtilities.Matrix R2 = MathUtilities.Matrix.Inverse(R1);
            MathUtilities.Matrix R2T = MathUtilities.Matrix.Transpose(R2);

            double[] zAxisObject = { 0, 0, 1 };
            double[] e3c = R2T * zAxisObject;
            double e3c0 = e3c[0];
            double e3c1 = e3c[1];
            double e3c2 = Math.Abs(e3c[2] / Math.Sqrt(e3c0 * e3c0 + e3c1 * e3c1));
            double theta = Math.Atan(calibrationParameters.FocalDistance / e3c2);

            double[] m0 = MathUtilities.Matrix.Transpose(R1) * zAxisObject;
            double[] m2 = R2 * zAxisObject;

            double m0x = m0[0];
            double m0y = m0[1];
            double m0z = m0[2];

            double m2x = m2[0];
            double m2y = m2[1];
            double m2z = m2[2];

            double m0m2dot = -System.Math.Sign(m0x * m2x + m0y * m2y + m0z * m2z);
            m0x *= m0m2dot;
            m0y *= m0m2dot;
            m0z *= m0m2dot;

            double dist = Math.Abs((m0x * m2x + m0y * m2y + m0z * m2z) / (m2z * Math.Sqrt(m0x * m0x + m0y * m0y)));
            double phi = Math.Atan2(m0y, m0x);
            double k = dist * Math.Sin(theta);
            double dx = k * Math.Sin(theta) * Math.Cos(phi) + m2x / m2z;
            double dy = k * Math.Sin(theta) * Math.Sin(phi) + m2y / m2z;
            double dz = k * Math.Cos(theta);

            double sx = m0x;
            double sy = m0y;
            double sz = -(sx * m2x + sy * m2y) / m2z;

            double[] s = { sx, sy, sz };
            double[] Ss = R2T * s;
            double Ssx = Ss[0];
            double Ssy = Ss[1];
            double psi = Math.Atan2(Ssy, Ssx);

            PoseCameraToObject pose = new PoseCameraToObject();
            pose.MoveCamera(Matrix.BuildRotationMatrixAxisAngle(new Vector3d(-sy, sx, 0), -theta));


            pose.MoveCamera(Matrix.BuildRotationMatrixZ(-(psi - phi)));
            pose.MoveObject(new Vector3d(-dx, -dy, dz));

            return pose;
        }
        #endregion

        #region algorithm that chooses the pose

        /// <summary>
        /// Class to help compare possible license plate poses in order to find the most probable one.
        /// </summary>
        private class PoseComparison : IComparable<PoseComparison>
        {
            /// <summary>
            /// The penalty score of the pose. The lower, the more probable.
            /// </summary>
            private double m_penaltyValue;

            /// <summary>
            /// Constructor. Computes the penalty score of the pose.
            /// </summary>
            /// <param name="poseCameraToPlate">The pose of the camera relative to the license plate.</param>
            public PoseComparison(PoseCameraToObject poseCameraToPlate)
            {
                this.PoseCameraToPlate = poseCameraToPlate;
                this.ComputeScore();
            }

            /// <summary>
            /// Object representing the pose of the camera relative to the license plate.
            /// </summary>
            public PoseCameraToObject PoseCameraToPlate { get; private set; }

            /// <summary>
            /// Function required to compare any two instance of this class.
            /// </summary>
            /// <param name="otherPose">The other pose a comparison is made with.</param>
            /// <returns>-1 if this pose is better than the other, 1 if worse, 0 if equal</returns>
            int System.IComparable<PoseComparison>.CompareTo(PoseComparison otherPose)
            {
                return System.Math.Sign(this.m_penaltyValue - otherPose.m_penaltyValue);
            }

            /// <summary>
            /// Computes the penalty score of the pose.
            /// The lower, the more probable the pose.
            /// </summary>
            private void ComputeScore()
            {
                this.m_penaltyValue = 0;

                ///////////////////////////////////////////////////////////////////////
                // Compute angle between camera frame and plate horizontal frame.

                // Horizontal frame of license plate in camera frame.
                Vector3d plateRotatedHoriz = this.PoseCameraToPlate.RotateObjectToCamera(new Vector3d(1, 0, 0));

                // Horizontal angle between horizontal frame of license plate and horizontal frame of camera.
                double anglePlateRotatedFromCamera = System.Math.Atan2(plateRotatedHoriz.Z, plateRotatedHoriz.X);

                ///////////////////////////////////////////////////////////////////////
                // Compute vectorial product of vector camera to plate and horizontal license plate vector.

                // Get license plate origin in camera frame.
                Point3d plateOriginInCamera = this.PoseCameraToPlate.ConvertObjectToCamera(new Point3d(0, 0, 0));

                // Projected on plane (0,X,Z) of camera frame, compute norm of cross product (vector camera to license plate vm horizontal license plate vector), 
                // i.e. comparing the position of the license plate relative to the camera and its angle, to know if the plate is turned towards camera or away from it.
                Vector2d crossproduct = new Vector2d(plateOriginInCamera.Z * plateRotatedHoriz.X - plateOriginInCamera.X * plateRotatedHoriz.Z,
                                                     plateOriginInCamera.Z * plateRotatedHoriz.Y - plateOriginInCamera.Y * plateRotatedHoriz.Z);

                double crossProdSigns;
                if (crossproduct.Y > 0)
                {
                    // license plate is turned towards to the camera
                    crossProdSigns = -1;
                }
                else
                {
                    // license plate is turned away from camera
                    crossProdSigns = 1;
                }

                // if crossProdSigns * anglePlateRotatedFromCamera is negative it corresponds to an
                // impossible case: license plate turned towards camera, and its horizontal line
                // having a negative angle with camera horizontal plane (CrossProSigns * anglePlateRotatedFromCamera > 0)
                if (crossProdSigns * anglePlateRotatedFromCamera < 0)
                {
                    this.m_penaltyValue += -crossProdSigns * anglePlateRotatedFromCamera;
                }
            }
        }

        /// <summary>
        /// Among many possible poses, tries to select the most probable pose for license plate.
        /// </summary>
        /// <param name="posesCameraToPlate">The list of possible poses for license plate relative to camera.</param>
        /// <returns>Returns the most probable pose for license plate, of type PoseCameraToObject.</returns>
        public static PoseCameraToObject FindMostProbablePoseForLicensePlate(List<PoseCameraToObject> posesCameraToPlate)
        {
            if (posesCameraToPlate.Count == 0)
            {
                return null;
            }

            if (posesCameraToPlate.Count == 1)
            {
                return posesCameraToPlate[0];
            }

            // Sort by penalty score.
            List<PoseComparison> comparableCameraToPlate = new List<PoseComparison>();
            foreach (var cameraToPlate in posesCameraToPlate)
            {
                comparableCameraToPlate.Add(new PoseComparison(cameraToPlate));
            }
            comparableCameraToPlate.Sort();

            return comparableCameraToPlate[0].PoseCameraToPlate; // best pose
        }
        #endregion

        #region modifications applied to calibration for sharps

        /// <summary>
        /// Translates the calibration parameters of images to a poseMove representing a movement
        /// from the camera calibration to the license plate pose in input. The input PoseMove should
        /// represent the position of the license plate relative to camera frame.
        /// </summary>
        /// <param name="calibrationContext">The calibration context.</param>
        /// <param name="poseLprCameraToObject">Pose of camera relative to canonical lpr view pose of object.</param>
        /// <returns>Returns calibration context corresponding to a movement from the camera calibration to the pose of the license plate in input.</returns>
        public static CalibrationContext NewCalibrationContextAccordingToObjectPose(CalibrationContext calibrationContext, PoseCameraToObject poseLprCameraToObject)
        {
            // get the image pose
            MathUtilities.Homogeneous3DMatrix transformObjectWorldToCameraCanon = MathUtilities.Homogeneous3DMatrix.Inverse(poseLprCameraToObject.GetHomogeneousMatrixCameraToObject());

            CalibrationParameters calibrationParametersAfterTransformation = calibrationContext.LprCalibrationParameters.Clone();
            calibrationParametersAfterTransformation.HomogeneousMatrixWorldToCamera = transformObjectWorldToCameraCanon;

            // Get the homogeneous matrix E2^-1 o E1
            MathUtilities.Homogeneous3DMatrix transformBetweenCamCanonObjAndWidtCurrObj = MathUtilities.Homogeneous3DMatrix.Inverse(new MathUtilities.Homogeneous3DMatrix(calibrationContext.LprCalibrationParameters.RotationMatrix, calibrationContext.LprCalibrationParameters.TranslationVector)) * transformObjectWorldToCameraCanon;

            if(calibrationContext.ContextCalibrationParameters == null) {
                return new CalibrationContext(calibrationParametersAfterTransformation, null);
            }
            CalibrationParameters calibrationParametersContextAfterTransformation = calibrationContext.ContextCalibrationParameters.Clone();
            // transform previous wc2 transform, TCCC to TCCO o TCCC to TCCCCanon, similar to doing TOOC o TCCCTrue
            // because in context image, customer is in 3D
            calibrationParametersContextAfterTransformation.HomogeneousMatrixWorldToCamera = calibrationContext.ContextCalibrationParameters.HomogeneousMatrixWorldToCamera * transformBetweenCamCanonObjAndWidtCurrObj;

            return new CalibrationContext(calibrationParametersAfterTransformation, calibrationParametersContextAfterTransformation);
        }

        #endregion
    }
}
