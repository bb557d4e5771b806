/*
 * Wraps Windows Installer components and features as objects that ask the installer again on every
 * property read and keep no results. A component holds only its GUID, and the braced string form
 * of that GUID is what it passes to the installer calls that find its owning product and its
 * install path. A feature holds its product GUID, its own name and its parent's name, and asks the
 * installer whether it is installed locally. The flag class exposes one-character strings for
 * assigning an advertised product to the machine or to the user.
 */
using System;
namespace Lantedor.Deployment
{
    #region Classes

    /// <summary>
    /// MSI component interface
    /// </summary>
    [Obsolete]
    public class MsiComponent
    {
        #region Properties

        /// <summary>
        /// Windows Installer component id (GUID).
        /// </summary>
        public System.Guid ComponentGUID
        {
            get { return _guidComponent; }
        }

        /// <summary>
        /// ComponentGUID converted to string.
        /// </summary>
        public String ComponentGUIDMsiString
        {
            // Guid.ToString() gives the bare hyphenated form, so braces are added to match the
            // installer's string format, giving "{xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx}".
            get { return ("{" + _guidComponent.ToString() + "}"); }
        }

        /// <summary>
        /// The product code that this component is in (GUID).
        /// </summary>
        public System.Guid ProductGUID
        {
            // Parses the string property, so each read is a fresh installer query; if that string
            // trims to empty, the Guid constructor throws a FormatException.
            get { return (new System.Guid(ProductGUIDMsiString)); }
        }

        /// <summary>
        /// ProductGUID converted to string
        /// </summary>
        public String ProductGUIDMsiString
        {
            get
            {
                // A 50-character buffer of NUL characters, larger than the 38 characters of a
                // braced GUID, so the trailing padding can be trimmed off afterwards.
                String strProductGuid = (new String('\0', 50));
                MsiInterop.MsiGetProductCode(ComponentGUIDMsiString, strProductGuid);
                // Removes the unused NUL padding; if nothing was written, the result is an empty
                // string.
                return strProductGuid.Trim('\0');
            }
        }

        /// <summary>
        /// Path of the component on the user's file system.
        /// </summary>
        public String ComponentPath
        {
            get
            {
                // Passed by reference as the buffer size; after the call, its value gives how many
                // characters of the buffer to keep.
                UInt32 nLength = 512;
                String strValue = (new String('\0', (int)nLength));

                // Any state other than Unknown counts as found, and the path is cut to the
                // returned length; for example, a returned length of 20 keeps the first 20 of the
                // 512 characters.
                if (MsiInterop.MsiLocateComponent(ComponentGUIDMsiString, strValue, ref nLength) != MsiInstallState.Unknown)
                    return strValue.Substring(0, (int)nLength);
                else
                    return string.Empty;
            }
        }
        #endregion

        #region Constructor / Destructor

        /// <summary>
        /// Construct a Msi Component encapsulation given a valid System.Guid.
        /// </summary>
        /// <param name="guidComponent">Component's GUID.</param>
        public MsiComponent(System.Guid guidComponent)
        {
            _guidComponent = guidComponent;
        }

        #endregion

        #region Private attributes
        /// <summary>
        /// Component's GUID
        /// </summary>
        private System.Guid _guidComponent = System.Guid.Empty;
        #endregion

        #region ToString override

        public override string ToString()
        {
            // Reads ComponentPath twice, so the installer is queried for the path twice per call.
            if (ComponentPath != string.Empty)
            {
                return string.Format("{0}-->{1}", ComponentGUIDMsiString, ComponentPath);
            }
            else
            {
                return ComponentGUIDMsiString;
            }
        }

        #endregion //ToString override
    }

    /// <summary>
    /// MSI feature interface.
    /// </summary>
    [Obsolete]
    public class MsiFeature
    {
        #region Properties
        /// <summary>
        /// The name of this feature.
        /// </summary>
        public string FeatureName
        {
            get { return _strFeatureName; }
        }
        /// <summary>
        /// Feature that parents this one.
        /// </summary>
        public string ParentFeature
        {
            get { return (_strParentFeature); }
        }

        /// <summary>
        /// GUID of the parent product of this feature.
        /// </summary>
        public System.Guid ParentProductGUID
        {
            get { return (_guidParentProduct); }
        }

        /// <summary>
        /// Same as the ParentProductGUID except in a string format.
        /// </summary>
        public string ParentProductGUIDMsiString
        {
            get { return ("{" + _guidParentProduct.ToString() + "}"); }
        }

        /// <summary>
        /// Does the feature exist on the user's machine?
        /// </summary>
        public bool Installed
        {
            // True only when the installer reports Local; every other state, including Unknown,
            // gives false.
            get { return (MsiInterop.MsiQueryFeatureState(ParentProductGUIDMsiString, FeatureName) == MsiInstallState.Local); }
        }
        #endregion

        #region Private attributes

        /// <summary>
        /// Window's Installer Feature's name.
        /// </summary>
        private string _strFeatureName = string.Empty;

        /// <summary>
        /// The parent feature of the current feature.
        /// </summary>
        private string _strParentFeature = string.Empty;

        /// <summary>
        /// The GUID of the Product that contains this feature.
        /// </summary>
        private System.Guid _guidParentProduct = System.Guid.Empty;
        #endregion

        #region Constructor 

        /// <summary>
        /// Stores the arguments as given; the parent name is compared with the empty string in
        /// ToString, so pass an empty string when there is no parent.
        /// </summary>
        public MsiFeature(System.Guid guidParentProduct, string strFeatureName, string strParentFeature)
        {
            _guidParentProduct = guidParentProduct;
            _strFeatureName = strFeatureName;
            _strParentFeature = strParentFeature;
        }

        #endregion

        #region ToString override

        public override string ToString()
        {
            // With a parent the result is "Parent->Name", otherwise just the feature name.
            if (ParentFeature != string.Empty)
            {
                return string.Format("{0}->{1}", ParentFeature, FeatureName);
            }
            else
            {
                return string.Format("{0}", FeatureName);
            }
        }

        #endregion //ToString override
    }

    /// <summary>
    /// Provides the MSI Product Advertise flags for AdvertiseProductEx
    /// </summary>
    sealed class MsiAdvertiseProductFlag
    {
        /// <summary>
        /// The product is assigned to the machine.
        /// </summary>
        public static readonly string MachineAssign = (char)0x00 + ""; 
        /// <summary>
        /// The product is assigned to the user.
        /// </summary>
        public static readonly string UserAssign    = (char)0x01 + ""; 
        
        /// <summary>
        /// Private constructor; the class only holds constants.
        /// </summary>
        private MsiAdvertiseProductFlag() 
        {
        }
    }
    #endregion
}
