using System;
using System.Globalization;
using QualaZo.Common.Utilities.Geometry;
using QualaZo.Common.Utilities.MathUtilities;
using System.Drawing;
using QualaZo.Common.Utilities.Files;
using System.IO;
using System.Text;
using QualaZo.Common.Utilities.Calibration.Interface;

namespace QualaZo.Common.Utilities.Calibration
{
    //Parameters model being:
    //                      +-------------+
    //                      | Focal Plane |
    //                      +-------------+
    //                    / \ /
    //                   /   /
    //                  /   /
    //                 /   /
    //                /   /
    //               /   /
    //              /   /
    //             / \ /
    // +--------------+
    //  \            /
    //   \          /
    //    \        /
    //     \      /
    //      \    /
    //       +--+
    //     Camera
    //
    // The desired goal is to be able to convert points from the camera to the 
    // focal plane and vice versa.

    public class CalibrationParameters : ICalibrationParameters
    {
        private const byte CompressedDataFormatVersion = 1;
        private const int CompressedDataFormatSize = 38;
        private const double RadToUInt16Factor = 10430.378350470453;

        /// <summary>
        /// Size of a single element of the sensor in m.
        /// </summary>
        public SizeF CameraSensorElementSize { get; set; }

        /// <summary>
        /// Position in the image of the point that projects on the optic 
        /// center (the intersection of the optic axis with the focal plane)
        /// </summary>
        public Point2d OpticalCenter { get; set; }
        
        /// <summary>
        /// Image resolution of the calibrated camera.
        /// </summary>
        public Size ImageSize { get; set; }

        /// <summary>
        /// Factor from the Classical Brown-Conrady distortion model.
        /// </summary>
        public double DistortionFactor { get; set; }

        /// <summary>
        /// Focal distance.
        /// </summary>
        public double FocalDistance { get; set; }

        /// <summary>
        /// Translation to be applied to a point (in world space) so that it is expressed in camera space.
        /// </summary>
        public Vector3d TranslationVector { get; set; }

        /// <summary>
        /// Rotation to be applied to a point (in world space) so that it is expressed in camera space.
        /// </summary>
        public Matrix RotationMatrix { get; set; }

        /// <summary>
        /// Matrix from object space to camera space.
        /// </summary>
        public Homogeneous3DMatrix HomogeneousMatrixWorldToCamera
        {
            get
            {
                return new Homogeneous3DMatrix(RotationMatrix, TranslationVector);
            }
            set
            {
                Matrix rotationMatrix;
                Vector3d translationVector;
                value.GetMatrixAndVector(out rotationMatrix, out translationVector);
                RotationMatrix = rotationMatrix;
                TranslationVector = translationVector;
            }
        }

        /// <summary>
        /// Contains a comment about the serial number.
        /// </summary>
        public string SerialNumberComment { get; set; }

        /// <summary>
        /// Contains a comment about the pose estimation method.
        /// </summary>
        public string PoseEstimationComment { get; set; }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="cameraSensorElementSize">Size of a single element of the sensor in m.</param>
        /// <param name="opticCenter">Position in the image of the point that projects on the optic center (the 
        /// intersection of the optic axis with the focal plane</param>
        /// <param name="distortionFactor">Factor from the Classical Brown-Conrady distortion model.</param>
        /// <param name="imageSize">Image resolution of the calibrated camera.</param>
        public CalibrationParameters(SizeF cameraSensorElementSize, Point2d opticCenter, double distortionFactor, Size imageSize)
        {
            CameraSensorElementSize = cameraSensorElementSize;
            OpticalCenter = opticCenter;
            DistortionFactor = distortionFactor;
            ImageSize = imageSize;

            RotationMatrix = new Matrix(3, 3)
                             {
                                 [0, 0] = 1,
                                 [1, 1] = 1,
                                 [2, 2] = 1
                             };
            TranslationVector = new Vector3d(0.0d, 0.0d, 0.0d);
        }

        /// <summary>
        /// Creates a duplicate of this calibration parameters with a deep copy of RotationMatrix.
        /// </summary>
        /// <returns>
        /// Duplicated calibration parameters.
        /// </returns>
        public CalibrationParameters Clone()
        {
            var clonedCalibrationParameters = (CalibrationParameters) MemberwiseClone();
            clonedCalibrationParameters.RotationMatrix = RotationMatrix.Clone();

            return clonedCalibrationParameters;
        }

        /// <summary>
        /// Computes the 3X4 matrix that projects a point expressed in the world referential (point[X, Y, Z, 1]) onto
        /// the image.
        /// </summary>
        /// <returns>The world to image matrix.</returns>
        public Matrix ComputeWorldToImageMatrix()
        {
            var cameraSensorToImageMatrix = new Matrix(3, 3);
            var toCameraMatrix = new Matrix(3, 4);

            cameraSensorToImageMatrix[0, 0] = FocalDistance / CameraSensorElementSize.Width;
            cameraSensorToImageMatrix[0, 1] = 0;
            cameraSensorToImageMatrix[0, 2] = 0;
            cameraSensorToImageMatrix[1, 0] = 0;
            cameraSensorToImageMatrix[1, 1] = FocalDistance / CameraSensorElementSize.Height;
            cameraSensorToImageMatrix[1, 2] = 0;
            cameraSensorToImageMatrix[2, 0] = 0;
            cameraSensorToImageMatrix[2, 1] = 0;
            cameraSensorToImageMatrix[2, 2] = 1;

            toCameraMatrix[0, 0] = RotationMatrix[0, 0];
            toCameraMatrix[0, 1] = RotationMatrix[0, 1];
            toCameraMatrix[0, 2] = RotationMatrix[0, 2];
            toCameraMatrix[0, 3] = TranslationVector.X;
            toCameraMatrix[1, 0] = RotationMatrix[1, 0];
            toCameraMatrix[1, 1] = RotationMatrix[1, 1];
            toCameraMatrix[1, 2] = RotationMatrix[1, 2];
            toCameraMatrix[1, 3] = TranslationVector.Y;
            toCameraMatrix[2, 0] = RotationMatrix[2, 0];
            toCameraMatrix[2, 1] = RotationMatrix[2, 1];
            toCameraMatrix[2, 2] = RotationMatrix[2, 2];
            toCameraMatrix[2, 3] = TranslationVector.Z;

            return cameraSensorToImageMatrix * toCameraMatrix;
        }

        /// <summary>
        /// Computes the pose and the focal distance hidden in the world to image matrix.
        /// </summary>
        /// <param name="worldToImageMatrix">World To Image Matrix</param>
        private void ComputePoseFromWorldToImageMatrix(Matrix worldToImageMatrix)
        {
            // Get rotation matrix and focal distance

            // Compute norm of rows
            double[] norms = new double[3];
            for (int rowIndex = 0; rowIndex < 3; rowIndex++)
            {
                for (int columnIndex = 0; columnIndex < 3; columnIndex++)
                {
                    double value = worldToImageMatrix[rowIndex, columnIndex];
                    norms[rowIndex] += value * value;
                }
                norms[rowIndex] = Math.Sqrt(norms[rowIndex]);

            }

            // The norm of the third row should be 1
            if (Math.Abs(norms[2] - 1) > 0.001)
            {
                throw new Exception("Invalid world to image matrix.");
            }

            // Compute FocalDistance
            double focalDistance1 = norms[0] * CameraSensorElementSize.Width;
            double focalDistance2 = norms[1] * CameraSensorElementSize.Height;
            FocalDistance = (focalDistance1 + focalDistance2) / 2.0;

            // Focal distance should match
            if (FocalDistance >= 0.001 && Math.Abs(focalDistance1 - focalDistance2) / FocalDistance > 0.0001)
            {
                throw new Exception("Invalid world to image matrix.");
            }

            // Handle FocalDistance == 0, which means empty matrix
            if (Math.Abs(FocalDistance) < 0.001)
            {
                FocalDistance = 0;
                RotationMatrix = new Matrix(3, 3);
                for (int index = 0; index < 3; index++)
                {
                    RotationMatrix[index, index] = 1;
                }

                TranslationVector = new Vector3d(0, 0, 0);
                return;
            }

            // Compute rotation matrix by dividing rows by corresponding norm
            RotationMatrix = new Matrix(3, 3);
            for (int rowIndex = 0; rowIndex < 3; rowIndex++)
            {
                double norm = norms[rowIndex];

                if (Math.Abs(norm) < 1e-10)
                {
                    throw new Exception("Invalid world to image matrix.");
                }

                for (int columnIndex = 0; columnIndex < 3; columnIndex++)
                {
                    RotationMatrix[rowIndex, columnIndex] = worldToImageMatrix[rowIndex, columnIndex] / norm;
                }
            }

            // Check rotation matrix
            if (!RotationMatrix.Is3DRotation())
            {
                throw new Exception("Invalid world to image matrix.");
            }
                
            // Compute translation vector by dividing last column by corresponding norm
            var translation = new Vector3d(worldToImageMatrix[0, 3] / norms[0], worldToImageMatrix[1, 3] / norms[1], worldToImageMatrix[2, 3]);
            TranslationVector = translation;
        }

        /// <summary>
        /// Converts a point expressed in the image space to a point expressed in the world space, with the help of
        /// the known Z of the point in the world.
        /// </summary>
        /// <param name="imagePoint">The point in the image space.</param>
        /// <param name="worldZ">The known Z of the point in the world space.</param>
        /// <returns>The point in the world space.</returns>
        public Point3d? ImageToWorld(Point2d imagePoint, double worldZ)
        {
            var focalPlanePositionInCameraSpace = ImageToFocalPlane(imagePoint);

            var focalDirection = Matrix.MultiplyByTransposedMatrix(RotationMatrix, (focalPlanePositionInCameraSpace).ToVector());
            
            var cameraPositionInWorldSpace = CameraToWorld(new Point3d(0.0, 0.0, 0.0));

            double deltaZ = worldZ - cameraPositionInWorldSpace.Z;
            if (focalDirection.Z * deltaZ <= 0)
            {
                return null;
            }

            double scale = deltaZ / focalDirection.Z;
            var focalPlaneWorldSpace = cameraPositionInWorldSpace + scale * focalDirection;

            return focalPlaneWorldSpace;
        }

        /// <summary>
        /// Converts a point expressed in the world space to a point expressed in the image space.
        /// </summary>
        /// <param name="worldPoint">The point in the world space.</param>
        /// <returns>The point in the image space.</returns>
        public Point2d? WorldToImage(Point3d worldPoint)
        {
            var cameraPoint = WorldToCamera(worldPoint);

            var focalPlanePoint = CameraToFocalPlane(cameraPoint);
            if (focalPlanePoint == null)
            {
                return null;
            }

            return FocalPlaneToImage(focalPlanePoint.Value);
        }

        /// <summary>
        /// Converts from Camera Space to Focal Space, disregarding distortions
        /// </summary>
        /// <param name="cameraPoint">Camera Space Point to Convert</param>
        /// <returns>The Focal Space Point or null if it could not be calculated</returns>
        public Point3d? CameraToFocalPlane(Point3d cameraPoint)
        {
            // Handle points equal or above the horizon
            if (cameraPoint.Z <= 0)
            {
                return null;
            }

            // Calculate the scale factor between the camera and the focal plane
            // X0 / Z0 = XF / ZF
            double scale = FocalDistance / cameraPoint.Z;

            // Scale it
            return new Point3d(scale * cameraPoint.X, scale * cameraPoint.Y, FocalDistance);
        }

        /// <summary>
        /// Converts from Focal Space to ImageSpace.
        /// </summary>
        /// <param name="focalPlanePoint">Focal Space Point to Convert</param>
        /// <returns>The Image Space Point</returns>
        public Point2d FocalPlaneToImage(Point3d focalPlanePoint)
        {
            if (focalPlanePoint.Z != FocalDistance)
            {
                throw new ArgumentException("FocalPlaneToImage should only be called with points in the focal plane.");
            }

            if (DistortionFactor == 0)
            {
                // No distortion
                return new Point2d(focalPlanePoint.X / CameraSensorElementSize.Width + OpticalCenter.X, focalPlanePoint.Y / CameraSensorElementSize.Height + OpticalCenter.Y);
            }

            // The distortion function is f(y) = y(1 + k * y * y), which is inverted numerically.
            // Its derivative equals 0 when y = sqrt(-1 / (3k)), which bounds the radius that can be inverted.
            var focalPlanePoints = new Vector2d(focalPlanePoint.X, focalPlanePoint.Y);

            var undistortedRadius = focalPlanePoints.Norm;
            double radiusFromCenter = -1.0;
            if (DistortionFactor < 0.0)
            {
                double maximumRadius = Math.Sqrt(-1.0 / (3.0 * DistortionFactor));
                // With factor 0.99, function will have value like example.
                // http://www.wolframalpha.com/input/?i=Plot+%5By*%281+-+0.02+*+y+*+y%29%5D+for+y+%3D+0+to+10+and+y+%3D+0+to+120
                double inflectionPointRadius = 2.0 / 3 * maximumRadius * 0.99;
                // If we are too much on the right in the discontinuity.
                if (undistortedRadius > inflectionPointRadius)
                {
                    // Only 1 function. Always use the spreading one.
                    var spreadingFocusDistance = maximumRadius;

                    radiusFromCenter = undistortedRadius / spreadingFocusDistance;
                }
            }

            if (radiusFromCenter < 0.0)
            {
                // Seed with the undistorted radius.
                double radius = undistortedRadius;
                var distortion = 0.0001 * undistortedRadius;
                var iterations = 0;
                double func;
                do
                {
                    radiusFromCenter = (1.0 + DistortionFactor * radius * radius);
                    // Function we want to be as close as possible to zero.
                    func = radius * radiusFromCenter - undistortedRadius;

                    var funcDerivatedEvaluated = (1.0 + 3.0 * DistortionFactor * radius * radius);
                    // If we start diverting totally from the real point.
                    if (Math.Abs(funcDerivatedEvaluated) < 0.0001 || iterations++ > 100)
                    {
                        radiusFromCenter = 1.0;
                        break;
                    }
                    // Follow the derivative
                    var radiusShift = -func / funcDerivatedEvaluated;
                    radius += radiusShift;
                } while (Math.Abs(func) > distortion);
            }
            return new Point2d(
                focalPlanePoints.X / radiusFromCenter / CameraSensorElementSize.Width + OpticalCenter.X,
                focalPlanePoints.Y / radiusFromCenter / CameraSensorElementSize.Height + OpticalCenter.Y
            );
        }

        /// <summary>
        /// Converts a point expressed in the world space to a point expressed in the camera space.
        /// </summary>
        /// <param name="worldPoint">A point expressed in the world space.</param>
        /// <returns>A point expressed in the camera space.</returns>
        public Point3d WorldToCamera(Point3d worldPoint)
        {
            var rotationMatrix = RotationMatrix;
            var translationVector = TranslationVector;
            return new Point3d(rotationMatrix[0 ,0] * worldPoint.X + rotationMatrix[0, 1] * worldPoint.Y + rotationMatrix[0, 2] * worldPoint.Z + translationVector.X,
                               rotationMatrix[1, 0] * worldPoint.X + rotationMatrix[1, 1] * worldPoint.Y + rotationMatrix[1, 2] * worldPoint.Z + translationVector.Y,
                               rotationMatrix[2, 0] * worldPoint.X + rotationMatrix[2, 1] * worldPoint.Y + rotationMatrix[2, 2] * worldPoint.Z + translationVector.Z);
        }

        /// <summary>
        /// Converts a point expressed in the camera space to a point expressed in the world space.
        /// </summary>
        /// <param name="cameraPoint">A point expressed in the camera space.</param>
        /// <returns>A point expressed in the world space.</returns>
        public Point3d CameraToWorld(Point3d cameraPoint)
        {
            var translated = cameraPoint - TranslationVector;

            var worldVector = Matrix.MultiplyByTransposedMatrix(RotationMatrix, translated.ToVector());

            return worldVector.ToPoint();
        }

        /// <summary>
        /// Converts a point expressed in the image space to a point expressed in the focal plane space.
        /// </summary>
        /// <param name="imagePoint">The point expressed in the image space.</param>
        /// <returns>The point expressed in the focal plane space.</returns>
        public Point3d ImageToFocalPlane(Point2d imagePoint)
        {
            // Compute the position of the point relative to the optical center
            Vector2d centerOffset = imagePoint - OpticalCenter;

            // Express in distance and not pixels
            Vector2d sensorToFocalPlaneRatios = new Vector2d(centerOffset.X * CameraSensorElementSize.Width, centerOffset.Y * CameraSensorElementSize.Height);

            // Compute the distortion factor (Classical Brown-Conrady distortion model)
            double distortionCorrectionfactor = 1 + DistortionFactor * sensorToFocalPlaneRatios.NormSquare;
            Vector2d distortionCorrection = sensorToFocalPlaneRatios * distortionCorrectionfactor;

            // Fill the third coordinate
            return new Point3d(distortionCorrection.X, distortionCorrection.Y, FocalDistance);
        }

        public override string ToString()
        {
            var writer = new StringBuilder();
            Matrix worldToImageMatrix = ComputeWorldToImageMatrix();
            
            // Append the world to image matrix
            for (int rowIndex = 0; rowIndex < worldToImageMatrix.RowCount; rowIndex++)
            {
                for (int columnIndex = 0; columnIndex < worldToImageMatrix.ColumnCount; columnIndex++)
                {
                    writer.Append(worldToImageMatrix[rowIndex, columnIndex].ToString(CultureInfo.InvariantCulture));
                    writer.Append('\t');
                }
            }

            // Append the misc. parameters
            writer.AppendLine();
            writer.AppendFormat("{0}\t{1}\t{2}\t{3}\t{4}\t{5}\t{6}",
                                CameraSensorElementSize.Width.ToString(CultureInfo.InvariantCulture),
                                CameraSensorElementSize.Height.ToString(CultureInfo.InvariantCulture),
                                OpticalCenter.X.ToString(CultureInfo.InvariantCulture),
                                OpticalCenter.Y.ToString(CultureInfo.InvariantCulture),
                                DistortionFactor.ToString(CultureInfo.InvariantCulture),
                                ImageSize.Width.ToString(CultureInfo.InvariantCulture),
                                ImageSize.Height.ToString(CultureInfo.InvariantCulture)
                               );

            // Append the serial number comment
            writer.AppendLine();
            writer.AppendLine(string.IsNullOrEmpty(SerialNumberComment) ? "Serial number never set" : SerialNumberComment);

            // Append the pose estimation comment
            if (!string.IsNullOrEmpty(PoseEstimationComment))
            {
                writer.AppendLine(PoseEstimationComment);
            }

            return writer.ToString();
        }

        /// <summary>
        /// Writes the current parameters in the calibration file format.
        /// </summary>
        /// <param name="calibrationFilePath">Path to the file.</param>
        public void WriteCalibrationFile(string calibrationFilePath)
        {
            string text = ToString();
            FileDirect.WriteAllText(calibrationFilePath, text);
        }

        /// <summary>
        /// Reads the calibration file and return the corresponding CalibrationParameter.
        /// </summary>
        /// <param name="calibrationFilePath">Path to the file.</param>
        /// <returns>Parameters read in the file.</returns>
        public static CalibrationParameters FromCalibrationFile(string calibrationFilePath)
        {
            string calibrationText = File.ReadAllText(calibrationFilePath);
            return FromCalibrationText(calibrationText);
        }

        /// <summary>
        /// Creates a CalibrationParameters object from a text description (the contents of a calibration file).
        /// </summary>
        /// <param name="calibrationText">Calibration data.</param>
        /// <returns>Parameters read in the file.</returns>
        public static CalibrationParameters FromCalibrationText(string calibrationText)
        {
            var lines = calibrationText.Split(new[] { "\n" }, StringSplitOptions.None);

            if (lines.Length < 2)
            {
                throw new Exception("Invalid calibration file (should have 2 lines).");
            }

            // Line 1. World to Image matrix
            var words = lines[0].Split(new[] { '\t' });
            var worldToImageMatrix = new Matrix(3, 4);
            if (words.Length != worldToImageMatrix.ColumnCount * worldToImageMatrix.RowCount + 1)
            {
                throw new Exception("Invalid calibration file (should have 12 items on the first line).");
            }

            int wordIndex = 0;
            for (int rowIndex = 0; rowIndex < worldToImageMatrix.RowCount; rowIndex++)
            {
                for (int columnIndex = 0; columnIndex < worldToImageMatrix.ColumnCount; columnIndex++)
                {
                    worldToImageMatrix[rowIndex, columnIndex] = Double.Parse(words[wordIndex], CultureInfo.InvariantCulture);
                    wordIndex++;
                }
            }

            // Line 2. Sensor element size, optical center, distortion factor and image size
            words = lines[1].Split(new[] { '\t' });
            if (words.Length != 7)
            {
                throw new Exception("Invalid calibration file (should have 7 items on the second line).");
            }

            var cameraSensorElementSize = new SizeF(Single.Parse(words[0], CultureInfo.InvariantCulture),
                                                   Single.Parse(words[1], CultureInfo.InvariantCulture));
            var opticCenter = new Point2d(Double.Parse(words[2], CultureInfo.InvariantCulture),
                                                    Double.Parse(words[3], CultureInfo.InvariantCulture));
            var distortionFactor = Double.Parse(words[4], CultureInfo.InvariantCulture);
            var imageSize = new Size { Width = Int32.Parse(words[5], CultureInfo.InvariantCulture), Height = Int32.Parse(words[6], CultureInfo.InvariantCulture) };

            var result = new CalibrationParameters(cameraSensorElementSize, opticCenter, distortionFactor, imageSize);
            
            result.ComputePoseFromWorldToImageMatrix(worldToImageMatrix);

            // Serial number comment (optional)
            if (lines.Length >= 3)
            {
                result.SerialNumberComment = lines[2].Trim();
            }

            // Pose estimation comment (optional)
            if (lines.Length >= 4)
            {
                result.PoseEstimationComment = lines[3].Trim();
            }

            return result;
        }

        /// <summary>
        /// Compresses calibration data to 38 bytes.
        /// </summary>
        /// <param name="lprCalibrationParameters">LPR camera calibration parameters</param>
        /// <param name="contextCalibrationParameters">Context camera calibration parameters</param>
        /// <returns>Compressed data</returns>
        public static byte[] CompressCalibrationData(CalibrationParameters lprCalibrationParameters, CalibrationParameters contextCalibrationParameters)
        {
            HardwareModelContextVsLprPosition hardwareModelContextVsLprPosition;
            HardwareModelLprCamera hardwareModelLprCamera;
            HardwareModelContextCamera hardwareModelContextCamera;

            // Get hardware model
            HardwareModelFromCharacteristics(
                lprCalibrationParameters,
                contextCalibrationParameters,
                out hardwareModelContextVsLprPosition,
                out hardwareModelLprCamera,
                out hardwareModelContextCamera
            );

            // Check for precision loss
            if (Math.Abs(lprCalibrationParameters.TranslationVector.Norm) < 1000.0 || Math.Abs(lprCalibrationParameters.TranslationVector.Norm) > Int16.MaxValue)
            {
                throw new Exception("Compressing data will lose a lot of precision.");
            }

            // Prepare data for compression
            if ((int) hardwareModelContextVsLprPosition < Byte.MinValue || (int) hardwareModelContextVsLprPosition > Byte.MaxValue
                || (int) hardwareModelLprCamera < Byte.MinValue || (int) hardwareModelLprCamera > Byte.MaxValue
                || (int) hardwareModelContextCamera < Byte.MinValue || (int) hardwareModelContextCamera > Byte.MaxValue)
            {
                throw new Exception("Cannot cast hardwareModel to single byte.");
            }

            byte hardwareModelContextVsLprPositionByte = (byte) hardwareModelContextVsLprPosition;
            byte hardwareModelLprCameraByte = (byte) hardwareModelLprCamera;
            byte hardwareModelContextCameraByte = (byte) hardwareModelContextCamera;

            double lprCalibrationAlpha, lprCalibrationBeta, lprCalibrationGamma;
            Matrix.ComputeRotationAngleZyx(lprCalibrationParameters.RotationMatrix, out lprCalibrationAlpha, out lprCalibrationBeta, out lprCalibrationGamma);

            double contextCalibrationAlpha, contextCalibrationBeta, contextCalibrationGamma;
            Matrix.ComputeRotationAngleZyx(contextCalibrationParameters.RotationMatrix, out contextCalibrationAlpha, out contextCalibrationBeta, out contextCalibrationGamma);
            
            // Prepare array
            var result = new byte[CompressedDataFormatSize];
            using (var stream = new MemoryStream(result, true))
            {
                using (var binaryWriter = new BinaryWriter(stream))
                {
                    binaryWriter.Write(CompressedDataFormatVersion);
                    binaryWriter.Write(hardwareModelContextVsLprPositionByte);
                    binaryWriter.Write(hardwareModelLprCameraByte);
                    binaryWriter.Write(hardwareModelContextCameraByte);
                    
                    // Write focal distances and distortion factors
                    binaryWriter.Write((Single) lprCalibrationParameters.FocalDistance);
                    binaryWriter.Write((Single) contextCalibrationParameters.FocalDistance);
                    binaryWriter.Write((Single) lprCalibrationParameters.DistortionFactor);
                    binaryWriter.Write((Single) contextCalibrationParameters.DistortionFactor);

                    // Write alpha, beta and gamma
                    binaryWriter.Write(RadToUInt16(lprCalibrationAlpha));
                    binaryWriter.Write(RadToUInt16(lprCalibrationBeta));
                    binaryWriter.Write(RadToUInt16(lprCalibrationGamma));

                    binaryWriter.Write(RadToUInt16(contextCalibrationAlpha));
                    binaryWriter.Write(RadToUInt16(contextCalibrationBeta));
                    binaryWriter.Write(RadToUInt16(contextCalibrationGamma));

                    // Write the LPR camera translation vector
                    binaryWriter.Write((Int16)Math.Round(lprCalibrationParameters.TranslationVector.X));
                    binaryWriter.Write((Int16)Math.Round(lprCalibrationParameters.TranslationVector.Y));
                    binaryWriter.Write((Int16)Math.Round(lprCalibrationParameters.TranslationVector.Z));
                }
            }

            return result;
        }
        
        /// <summary>
        /// Reads data compressed by CompressCalibrationData and returns it as two CalibrationParameters : one for LPR, and
        /// one for Context.
        /// </summary>
        /// <param name="compressedData">Data to uncompress</param>
        /// <param name="lprCalibrationParameters">LPR camera calibration parameters</param>
        /// <param name="contextCalibrationParameters">Context camera calibration parameters</param>
        public static void ReadCompressedCalibrationData(byte[] compressedData, out CalibrationParameters lprCalibrationParameters, out CalibrationParameters contextCalibrationParameters)
        {
            if (compressedData.Length < CompressedDataFormatSize)
            {
                throw new Exception("invalid compressedData (too small).");
            }

            using (MemoryStream stream = new MemoryStream(compressedData, false))
            {
                using (BinaryReader binaryReader = new BinaryReader(stream))
                {
                    if (binaryReader.ReadByte() != CompressedDataFormatVersion)
                    {
                        throw new Exception("invalid compressedData (invalid format version).");
                    }
                    
                    HardwareModelContextVsLprPosition hardwareModelContextVsLprPosition = (HardwareModelContextVsLprPosition) binaryReader.ReadByte();
                    HardwareModelLprCamera hardwareModelLprCamera = (HardwareModelLprCamera) binaryReader.ReadByte();
                    HardwareModelContextCamera hardwareModelContextCamera = (HardwareModelContextCamera) binaryReader.ReadByte();

                    Point3d contextCameraPositionInLprCameraCoordinateSystem;

                    // Fill all of the parameters as if they were calibrated according to a defined hardware model.
                    HardwareModelCharacteristics(hardwareModelContextVsLprPosition, hardwareModelLprCamera, hardwareModelContextCamera, out lprCalibrationParameters, out contextCalibrationParameters, out contextCameraPositionInLprCameraCoordinateSystem);

                    // Read stored focal distances and distortion factors to replace current ones.
                    lprCalibrationParameters.FocalDistance = binaryReader.ReadSingle();
                    contextCalibrationParameters.FocalDistance = binaryReader.ReadSingle();
                    lprCalibrationParameters.DistortionFactor = binaryReader.ReadSingle();
                    contextCalibrationParameters.DistortionFactor = binaryReader.ReadSingle();

                    // Read stored rotation matrices 
                    double lprCalibrationAlpha = UInt16ToRad(binaryReader.ReadUInt16());
                    double lprCalibrationBeta = UInt16ToRad(binaryReader.ReadUInt16());
                    double lprCalibrationGamma = UInt16ToRad(binaryReader.ReadUInt16());

                    double contextCalibrationAlpha = UInt16ToRad(binaryReader.ReadUInt16());
                    double contextCalibrationBeta = UInt16ToRad(binaryReader.ReadUInt16());
                    double contextCalibrationGamma = UInt16ToRad(binaryReader.ReadUInt16());
                    
                    lprCalibrationParameters.RotationMatrix = Matrix.BuildRotationMatrixZyx(lprCalibrationAlpha, lprCalibrationBeta, lprCalibrationGamma);
                    contextCalibrationParameters.RotationMatrix = Matrix.BuildRotationMatrixZyx(contextCalibrationAlpha, contextCalibrationBeta, contextCalibrationGamma);
                    
                    // Read the stored translation vector
                    Vector3d translationVector = new Vector3d(binaryReader.ReadInt16(), binaryReader.ReadInt16(), binaryReader.ReadInt16());
                    lprCalibrationParameters.TranslationVector = translationVector;

                    // Translate the context camera accordingly
                    TranslateContextCameraAccordingToLprCameraPosition(ref lprCalibrationParameters, ref contextCalibrationParameters, contextCameraPositionInLprCameraCoordinateSystem);
                }
            }
        }

        /// <summary>
        /// Converts angle in rad to UInt16.
        /// </summary>
        /// <param name="angle">Angle in rad</param>
        /// <returns>Angle in rad * factor</returns>
        private static UInt16 RadToUInt16(double angle)
        {
            if (angle < 0)
            {
                angle += 2.0 * Math.PI;
            }

            return (UInt16)Math.Round(angle * RadToUInt16Factor);
        }

        /// <summary>
        /// Converts angle in UInt16 to rad.
        /// </summary>
        /// <param name="angle">Angle in rad * factor</param>
        /// <returns>Angle in rad</returns>
        private static double UInt16ToRad(double angle)
        {
            return angle / RadToUInt16Factor;
        }

        public enum HardwareModelContextVsLprPosition : int
        {
            HardwareModelContextVsLprPositionSharp2,
            HardwareModelContextVsLprPositionSharpX,
            HardwareModelContextVsLprPositionNumberOfModels
        }

        public enum HardwareModelLprCamera : int
        {
            HardwareModelLprCameraBaslerScout = 0,
            HardwareModelLprCameraPointGreyFireFly,
            HardwareModelLprCameraPointGreyFlea1024X768,
            HardwareModelLprCameraPointGreyFlea1024X946,
            HardwareModelLprCameraPointGreyFlea1280X808,
            HardwareModelLprCameraBaslerScoutA130032Fm1024X946,
            HardwareModelLprCameraBaslerScoutA130032Fm1034X779,
            HardwareModelLprCameraBaslerScoutA130032Fm1296X966,
            HardwareModelLprCameraPointGreyFlea1288X964,
            HardwareModelLprCameraPointGreyFlea1264X948,

            HardwareModelLprCameraNumberOfModels
        }

        public enum HardwareModelContextCamera : int
        {
            HardwareModelContextCameraVideology320X240 = 0,
            HardwareModelContextCameraVideology640X480,
            HardwareModelContextCameraNumberOfModels
        }
        
        /// <summary>
        /// Find characteristics according to hardware model.
        /// </summary>
        /// <param name="hardwareModelContextVsLprPosition">Position of the context camera in relation to the lpr camera</param>
        /// <param name="hardwareModelLprCamera">Lpr Camera</param>
        /// <param name="hardwareModelContextCamera">Context Camera</param>
        /// <param name="lprCalibrationParameters">Lpr camera calibration parameters (focal distance and distortion factors are cleared to 0)</param>
        /// <param name="contextCalibrationParameters">Context camera calibration parameters (focal distance and distortion factors are cleared to 0)</param>
        /// <param name="contextCameraPositionInLprCameraCoordinateSystem">Approximate position of the context camera in the lpr camera coordinate system</param>
        public static void HardwareModelCharacteristics(HardwareModelContextVsLprPosition hardwareModelContextVsLprPosition, HardwareModelLprCamera hardwareModelLprCamera, HardwareModelContextCamera hardwareModelContextCamera, out CalibrationParameters lprCalibrationParameters, out CalibrationParameters contextCalibrationParameters, out Point3d contextCameraPositionInLprCameraCoordinateSystem)
        {
            // Roughly estimate the position of the context camera in regard to the lpr camera
            switch (hardwareModelContextVsLprPosition)
            {
                case HardwareModelContextVsLprPosition.HardwareModelContextVsLprPositionSharp2:
                    contextCameraPositionInLprCameraCoordinateSystem = new Point3d(155, 0, 0);
                    break;

                case HardwareModelContextVsLprPosition.HardwareModelContextVsLprPositionSharpX:
                    contextCameraPositionInLprCameraCoordinateSystem = new Point3d(-40, 0, 0);
                    break;

                default:
                    throw new Exception("Invalid hardware model (context vs LPR position) in calibration compressed data.");
            }

            // LPR camera characteristics
            SizeF lprCameraSize;
            Size lprImageSize = new Size();
            switch (hardwareModelLprCamera)
            {
                case HardwareModelLprCamera.HardwareModelLprCameraBaslerScout:
                    lprCameraSize = new SizeF(0.00465f, 0.00465f);
                    lprImageSize.Width = 1034;
                    lprImageSize.Height = 779;
                    break;

                case HardwareModelLprCamera.HardwareModelLprCameraPointGreyFireFly:
                    lprCameraSize = new SizeF(0.006f, 0.006f);
                    lprImageSize.Width = 640;
                    lprImageSize.Height = 480;
                    break;

                case HardwareModelLprCamera.HardwareModelLprCameraPointGreyFlea1024X768:
                    lprCameraSize = new SizeF(0.00375f, 0.00375f);
                    lprImageSize.Width = 1024;
                    lprImageSize.Height = 768;
                    break;

                case HardwareModelLprCamera.HardwareModelLprCameraPointGreyFlea1024X946:
                    lprCameraSize = new SizeF(0.00375f, 0.00375f);
                    lprImageSize.Width = 1024;
                    lprImageSize.Height = 946;
                    break;

                case HardwareModelLprCamera.HardwareModelLprCameraPointGreyFlea1280X808:
                    lprCameraSize = new SizeF(0.00375f, 0.00375f);
                    lprImageSize.Width = 1280;
                    lprImageSize.Height = 808;
                    break;

                case HardwareModelLprCamera.HardwareModelLprCameraPointGreyFlea1288X964:
                    lprCameraSize = new SizeF(0.00375f, 0.00375f);
                    lprImageSize.Width = 1288;
                    lprImageSize.Height = 964;
                    break;

                case HardwareModelLprCamera.HardwareModelLprCameraPointGreyFlea1264X948:
                    lprCameraSize = new SizeF(0.00375f, 0.00375f);
                    lprImageSize.Width = 1264;
                    lprImageSize.Height = 948;
                    break;

                case HardwareModelLprCamera.HardwareModelLprCameraBaslerScoutA130032Fm1024X946:
                    lprCameraSize = new SizeF(0.00375f, 0.00375f);
                    lprImageSize.Width = 1024;
                    lprImageSize.Height = 946;
                    break;
                case HardwareModelLprCamera.HardwareModelLprCameraBaslerScoutA130032Fm1034X779:
                    lprCameraSize = new SizeF(0.00375f, 0.00375f);
                    lprImageSize.Width = 1034;
                    lprImageSize.Height = 779;
                    break;

                case HardwareModelLprCamera.HardwareModelLprCameraBaslerScoutA130032Fm1296X966:
                    lprCameraSize = new SizeF(0.00375f, 0.00375f);
                    lprImageSize.Width = 1296;
                    lprImageSize.Height = 966;
                    break;

                default:
                    throw new Exception("Invalid hardware model (LPR camera) in calibration compressed data.");
            }

            // Context camera's characteristics
            Size contextImageSize = new Size();
            switch (hardwareModelContextCamera)
            {
                case HardwareModelContextCamera.HardwareModelContextCameraVideology320X240:
                    contextImageSize.Width = 320;
                    contextImageSize.Height = 240;
                    break;

                case HardwareModelContextCamera.HardwareModelContextCameraVideology640X480:
                    contextImageSize.Width = 640;
                    contextImageSize.Height = 480;
                    break;

                default:
                    throw new Exception("Invalid hardware model (context camera) in calibration compressed data.");
            }

            SizeF contextCameraSize = new SizeF(0.013468f, 0.0148f);
            
            Point2d lprCameraOpticalCenter = new Point2d((lprImageSize.Width - 1) / 2.0, (lprImageSize.Height - 1) / 2.0);
            Point2d contextCameraOpticalCenter = new Point2d((contextImageSize.Width - 1) / 2.0, (contextImageSize.Height - 1) / 2.0);

            lprCalibrationParameters = new CalibrationParameters(lprCameraSize, lprCameraOpticalCenter, 0.0, lprImageSize);
            contextCalibrationParameters = new CalibrationParameters(contextCameraSize, contextCameraOpticalCenter, 0.0, contextImageSize);
        }

        /// <summary>
        /// Identify the currently known hardware model, according to lpr and context calibration differences.
        /// </summary>
        /// <param name="lprCalibrationParameters">Lpr camera calibration parameters (focal distance and distortion factors are ignored)</param>
        /// <param name="contextCalibrationParameters">Context camera calibration parameters</param>
        /// <param name="hardwareModelContextVsLprPosition">Position of the context camera in relation to the lpr camera</param>
        /// <param name="hardwareModelLprCamera">Lpr camera</param>
        /// <param name="hardwareModelContextCamera">Context camera</param>
        private static void HardwareModelFromCharacteristics(CalibrationParameters lprCalibrationParameters, CalibrationParameters contextCalibrationParameters, out HardwareModelContextVsLprPosition hardwareModelContextVsLprPosition, out HardwareModelLprCamera hardwareModelLprCamera, out HardwareModelContextCamera hardwareModelContextCamera)
        {
            // Find the position of the context camera relative to the lpr camera's position
            Point3d? contextCameraPositionInLprCameraCoordinateSystemNullable = contextCalibrationParameters.CameraToWorld(new Point3d(0, 0, 0)); // Context Camera is "World", and LPR is "Camera"
            if (!contextCameraPositionInLprCameraCoordinateSystemNullable.HasValue)
            {
                throw new CalibrationParameters.ConvertingPointOverTheHorizonException();
            }
            Point3d contextCameraPositionInLprCameraCoordinateSystem = lprCalibrationParameters.WorldToCamera(contextCameraPositionInLprCameraCoordinateSystemNullable.Value);

            for (hardwareModelContextVsLprPosition = HardwareModelContextVsLprPosition.HardwareModelContextVsLprPositionSharp2; hardwareModelContextVsLprPosition < HardwareModelContextVsLprPosition.HardwareModelContextVsLprPositionNumberOfModels; hardwareModelContextVsLprPosition++)
            {
                for (hardwareModelLprCamera = HardwareModelLprCamera.HardwareModelLprCameraBaslerScout; hardwareModelLprCamera < HardwareModelLprCamera.HardwareModelLprCameraNumberOfModels; hardwareModelLprCamera++)
                {
                    for (hardwareModelContextCamera = HardwareModelContextCamera.HardwareModelContextCameraVideology320X240; hardwareModelContextCamera < HardwareModelContextCamera.HardwareModelContextCameraNumberOfModels; hardwareModelContextCamera++)
                    {
                        CalibrationParameters lprCalibrationParametersJudge, contextCalibrationParametersJudge;
                        Point3d contextCameraPositionInLprCameraCoordinateSystemJudge;
                        HardwareModelCharacteristics(hardwareModelContextVsLprPosition, hardwareModelLprCamera, hardwareModelContextCamera, out lprCalibrationParametersJudge, out contextCalibrationParametersJudge, out contextCameraPositionInLprCameraCoordinateSystemJudge);

                        if (lprCalibrationParametersJudge.CameraSensorElementSize == lprCalibrationParameters.CameraSensorElementSize
                            && contextCalibrationParametersJudge.CameraSensorElementSize == contextCalibrationParameters.CameraSensorElementSize
                            && lprCalibrationParametersJudge.OpticalCenter == lprCalibrationParameters.OpticalCenter
                            && contextCalibrationParametersJudge.OpticalCenter == contextCalibrationParameters.OpticalCenter
                            && lprCalibrationParametersJudge.ImageSize == lprCalibrationParameters.ImageSize
                            && contextCalibrationParametersJudge.ImageSize == contextCalibrationParameters.ImageSize)
                        {
                            // Confirm assumption of the difference between context and LPR's position
                            if ((contextCameraPositionInLprCameraCoordinateSystem - contextCameraPositionInLprCameraCoordinateSystemJudge).Norm < 0.1)
                            {
                                return;
                            }
                        }
                    }
                }
            }

            throw new Exception("Unsupported hardware model.");
        }

        /// <summary>
        /// Compute translation for context parameters given lpr parameters and the context camera's position in the lpr's camera coordinate system.
        /// </summary>
        /// <param name="lprCalibrationParameters">LPR camera calibration parameters</param>
        /// <param name="contextCalibrationParameters">Context camera calibration parameters</param>
        /// <param name="contextCameraPositionInLprCameraCoordinateSystem">Position of the context camera in the lpr camera's referential coordinate system</param>
        public static void TranslateContextCameraAccordingToLprCameraPosition(ref CalibrationParameters lprCalibrationParameters, ref CalibrationParameters contextCalibrationParameters, Point3d contextCameraPositionInLprCameraCoordinateSystem)
        {
            Vector3d translationVector = -1.0 * contextCalibrationParameters.RotationMatrix * Matrix.Inverse(lprCalibrationParameters.RotationMatrix) * (contextCameraPositionInLprCameraCoordinateSystem - lprCalibrationParameters.TranslationVector).ToVector();
            contextCalibrationParameters.TranslationVector = translationVector;
        }

        #region Exceptions
        public abstract class InvalidPointConversionException : Exception
        {
            protected InvalidPointConversionException(string message) : base(message)
            {
            }
        }

        public class ConvertingPointOverTheHorizonException : InvalidPointConversionException
        {
            public ConvertingPointOverTheHorizonException() : base("Converting a point that is on the other side of the horizon line.")
            {
            }
        }

        public class ConvertingPointOutOfReachOfTheCameraException : InvalidPointConversionException
        {
            public ConvertingPointOutOfReachOfTheCameraException()
                : base("Trying to convert a point that is out of reach of the camera.")
            {
            }
        }
        #endregion
    }
}
