namespace QualaZo.Common.Utilities.Calibration
{
    /// <summary>
    /// Represents a 3D frame pose B in 3D frame pose A
    /// can be considered as object pose in camera.cs
    /// </summary>
    public class Pose
    {
        /// <summary>
        /// The 3D homogeneous matrix from frame A to frame B.
        /// </summary>
        private MathUtilities.Homogeneous3DMatrix m_matrixAtoB;

        /// <summary>
        /// Constructor. For neutral pose
        /// </summary>
        public Pose()
        {
            m_matrixAtoB = new QualaZo.Common.Utilities.MathUtilities.Homogeneous3DMatrix();
        }

        /// <summary>
        /// Constructor with a rotation matrix AtoB and no translation.
        /// </summary>
        /// <param name="rotationAtoB">Rotation matrix from frame A to frame B.</param>
        public Pose(MathUtilities.Matrix rotationAtoB)
        {
            if (!rotationAtoB.Is3DRotation())
            {
                throw new System.ArgumentException("rotationAtoB is not a rotation matrix.");
            }
            this.m_matrixAtoB = new MathUtilities.Homogeneous3DMatrix(rotationAtoB, new Geometry.Vector3d(0, 0, 0));
        }

        /// <summary>
        /// Constructor with no rotation and a translation vector AtoB.
        /// </summary>
        /// <param name="translationAtoB">Translation vector from frame A to frame B.</param>
        public Pose(Geometry.Vector3d translationAtoB)
        {
            MathUtilities.Matrix unit = new MathUtilities.Matrix(3, 3);
            unit.Unit();
            this.m_matrixAtoB = new MathUtilities.Homogeneous3DMatrix(unit, translationAtoB);
        }

        /// <summary>
        /// Clone function.
        /// </summary>
        /// <returns>Cloned Pose.</returns>
        public Pose Clone()
        {
            return new Pose()
            {
                m_matrixAtoB = this.m_matrixAtoB.Clone()
            };
        }

        /// <summary>
        /// Provides the homogeneous matrix from frame A to frame B.
        /// </summary>
        /// <returns>The homogeneous matrix from frame A to frame B.</returns>
        public MathUtilities.Homogeneous3DMatrix GetHomogeneousMatrixAtoB()
        {
            return this.m_matrixAtoB.Clone();
        }

        /// <summary>
        /// Computes point coordinates in frame B given its coordinates in frame A.
        /// </summary>
        /// <param name="pointA">Point of coordinates relative to frame A.</param>
        /// <returns>The coordinates of the point relative to frame B.</returns>
        public Geometry.Point3d ConvertAtoB(Geometry.Point3d pointA)
        {
            return this.m_matrixAtoB * pointA;
        }

        /// <summary>
        /// Computes point coordinates in frame A given its coordinates in frame B.
        /// </summary>
        /// <param name="pointB">Point of coordinates relative to frame B.</param>
        /// <returns>The coordinates of the point relative to frame A.</returns>
        public Geometry.Point3d ConvertBtoA(Geometry.Point3d pointB)
        {
            return MathUtilities.Homogeneous3DMatrix.InverseMultiply(this.m_matrixAtoB, pointB);
        }

        /// <summary>
        /// Computes vector coordinates in frame B given its coordinates in frame A.
        /// </summary>
        /// <param name="vectorA">Vector of coordinates relative to frame A.</param>
        /// <returns>The coordinates of the vector relative to frame B.</returns>
        public Geometry.Vector3d RotateAtoB(Geometry.Vector3d vectorA)
        {
            return MathUtilities.Homogeneous3DMatrix.Rotate(this.m_matrixAtoB, vectorA);
        }

        /// <summary>
        /// Computes vector coordinates in frame A given its coordinates in frame B.
        /// </summary>
        /// <param name="vectorB">Vector of coordinates relative to frame B.</param>
        /// <returns>The coordinates of the vector relative to frame A.</returns>
        public Geometry.Vector3d RotateBtoA(Geometry.Vector3d vectorB)
        {
            return MathUtilities.Homogeneous3DMatrix.InverseRotate(this.m_matrixAtoB, vectorB);
        }

        /// <summary>
        /// Moves frame A by rotation.
        /// </summary>
        /// <param name="rotationMatrixNewAtoOldA">The rotation matrix from new position of frame A and old position of frame A.</param>
        public void MoveA(MathUtilities.Matrix rotationMatrixNewAtoOldA)
        {
            Pose movePose = new Pose(rotationMatrixNewAtoOldA);
            this.ComposeRight(movePose);
        }

        /// <summary>
        /// Moves frame A by translation.
        /// </summary>
        /// <param name="translationVectorNewAtoOldA">The translation vector from new position of frame A and old position of frame A.</param>
        public void MoveA(Geometry.Vector3d translationVectorNewAtoOldA)
        {
            Pose movePose = new Pose(translationVectorNewAtoOldA);
            this.ComposeRight(movePose);
        }

        /// <summary>
        /// Moves frame B by rotation.
        /// </summary>
        /// <param name="rotationMatrixNewBtoOldB">The rotation matrix from new position of frame B and old position of frame B.</param>
        public void MoveB(MathUtilities.Matrix rotationMatrixNewBtoOldB)
        {
            Pose movePose = new Pose(rotationMatrixNewBtoOldB);
            this.ComposeLeft(movePose);
        }

        /// <summary>
        /// Moves frame B by translation.
        /// </summary>
        /// <param name="translationVectorNewBtoOldB">The translation vector from new position of frame B and old position of frame B.</param>
        public void MoveB(Geometry.Vector3d translationVectorNewBtoOldB)
        {
            Pose movePose = new Pose(translationVectorNewBtoOldB);
            this.ComposeLeft(movePose);
        }

        /// <summary>
        /// Computes the pose from point B to point A.
        /// </summary>
        /// <param name="pose">The given pose from point A to point B.</param>
        /// <returns>The pose from point B to point A.</returns>
        public static Pose GetReversePose(Pose pose)
        {
            return new Pose() { m_matrixAtoB = MathUtilities.Homogeneous3DMatrix.Inverse(pose.m_matrixAtoB) };
        }

        /// <summary>
        /// Composes right a movement.
        /// </summary>
        /// <param name="poseNewAtoOldA">The movement of frame A.</param>
        private void ComposeRight(Pose poseNewAtoOldA)
        {
            m_matrixAtoB = m_matrixAtoB * poseNewAtoOldA.m_matrixAtoB;
        }

        /// <summary>
        /// Composes left a movement.
        /// </summary>
        /// <param name="poseNewBtoOldB">The movement of frame B.</param>
        private void ComposeLeft(Pose poseNewBtoOldB)
        {
            m_matrixAtoB = MathUtilities.Homogeneous3DMatrix.Inverse(poseNewBtoOldB.m_matrixAtoB) * m_matrixAtoB;
        }
    }

    /// <summary>
    /// Represents the pose of an object in a camera.
    /// </summary>
    public class PoseCameraToObject : Pose
    {
        /// <summary>
        /// Constructor. For neutral object view from camera.
        /// </summary>
        public PoseCameraToObject()
        {

        }

        /// <summary>
        /// Constructor with a rotation from camera to object and no translation.
        /// </summary>
        /// <param name="rotationCameraToObject">Rotation matrix from camera frame to object frame.</param>
        public PoseCameraToObject(MathUtilities.Matrix rotationCameraToObject) : base(rotationCameraToObject)
        {

        }

        /// <summary>
        /// Constructor with no rotation and a translation from camera to object.
        /// </summary>
        /// <param name="translationCameraToObject">Translation vector from camera frame to object frame.</param>
        public PoseCameraToObject(Geometry.Vector3d translationCameraToObject) : base(translationCameraToObject)
        {
        }

        /// <summary>
        /// Provides the homogeneous matrix from camera to object.
        /// </summary>
        /// <returns>The homogeneous matrix from camera to object.</returns>
        public MathUtilities.Homogeneous3DMatrix GetHomogeneousMatrixCameraToObject()
        {
            return this.GetHomogeneousMatrixAtoB();
        }

        /// <summary>
        /// Computes object coordinates of point given its coordinates in camera.
        /// </summary>
        /// <param name="cameraPoint">Point from which to find the coordinates.</param>
        /// <returns>The coordinates of the point relative to object.</returns>
        public Geometry.Point3d ConvertCameraToObject(Geometry.Point3d cameraPoint)
        {
            return this.ConvertAtoB(cameraPoint);
        }

        /// <summary>
        /// Computes camera coordinates of point given its coordinates in object.
        /// </summary>
        /// <param name="objectPoint">Point from which to find the coordinates.</param>
        /// <returns>The coordinates of the point relative to camera.</returns>
        public Geometry.Point3d ConvertObjectToCamera(Geometry.Point3d objectPoint)
        {
            return this.ConvertBtoA(objectPoint);
        }

        /// <summary>
        /// Computes object coordinates of vector given its coordinates in camera.
        /// </summary>
        /// <param name="cameraVector">Vector from which to find the coordinates.</param>
        /// <returns>The coordinates of the vector relative to object.</returns>
        public Geometry.Vector3d RotateCameraToObject(Geometry.Vector3d cameraVector)
        {
            return this.RotateAtoB(cameraVector);
        }

        /// <summary>
        /// Computes camera coordinates of vector given its coordinates in object.
        /// </summary>
        /// <param name="objectVector">Vector from which to find the coordinates.</param>
        /// <returns>The coordinates of the vector relative to camera.</returns>
        public Geometry.Vector3d RotateObjectToCamera(Geometry.Vector3d objectVector)
        {
            return this.RotateBtoA(objectVector);
        }

        /// <summary>
        /// Moves the camera B by rotation.
        /// </summary>
        /// <param name="rotationMatrixNewCameraToOldCamera">The rotation matrix from new position of camera and old position of camera.</param>
        public void MoveCamera(MathUtilities.Matrix rotationMatrixNewCameraToOldCamera)
        {
            this.MoveA(rotationMatrixNewCameraToOldCamera);
        }

        /// <summary>
        /// Moves the camera by translation.
        /// </summary>
        /// <param name="translationVectorNewCameraToOldCamera">The translation vector from new position of camera and old position of camera.</param>
        public void MoveCamera(Geometry.Vector3d translationVectorNewCameraToOldCamera)
        {
            this.MoveA(translationVectorNewCameraToOldCamera);
        }

        /// <summary>
        /// Moves the object by rotation.
        /// </summary>
        /// <param name="rotationMatrixNewObjectToOldObject">The rotation matrix from new position of object and old position of object.</param>
        public void MoveObject(MathUtilities.Matrix rotationMatrixNewObjectToOldObject)
        {
            this.MoveB(rotationMatrixNewObjectToOldObject);
        }

        /// <summary>
        /// Moves the object by translation.
        /// </summary>
        /// <param name="translationVectorNewObjectToOldObject">The translation vector from new position of object and old position of object.</param>
        public void MoveObject(Geometry.Vector3d translationVectorNewObjectToOldObject)
        {
            this.MoveB(translationVectorNewObjectToOldObject);
        }
    }
}
