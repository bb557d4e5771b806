/*
 * A string-keyed dictionary of custom field values that fills itself with placeholder entries when
 * created. The constants give the known field names, and InitializeDefault fills six of them.
 * CopyFrom replaces all the contents, and AddOrReplaceValue sets a key whether it exists yet or
 * not.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace QualaZo.LPR.Interface
{

    /// <summary>
    /// Tells COM interop to generate no class interface for this type.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    public class CustomFieldsDictionary : Dictionary<string, CustomField>
    {
        // Useful constants

        #region Key Names

        public const string StateNameKey = "State Name";
        public const string VehicleClassKey = "Vehicle Class";
        public const string VehicleTypeKey = "Vehicle Type";
        public const string VehicleMakeKey = "Vehicle Make";
        public const string RelativeMotionKey = "Relative Motion";
        public const string ContextKey = "Context";
        public const string CharactersHeightKey = "Characters Height";
        public const string PlateTiltKey = "Plate Tilt";
        public const string SpeedKey = "Speed";
        public const string PrefixKey = "Prefix";
        public const string GermanyRegionKey = "Germany Region";
        public const string PlateOffsetKey = "PlateOffset";
        public const string CarOffsetKey = "CarOffset";
        public const string PlateDistanceKey = "Plate Distance";

        public const string ReadWithSeparatorsKey = "ReadWithSeparators";

        /// <summary>
        /// Name associated to the region of interest in which a vehicle is detected.
        /// </summary>
        public const string RegionOfInterestKey = "Lane";

        #endregion

        //---------------------------------------------------------------------

        public CustomFieldsDictionary()
        {
            // Each new instance already holds the default keys, so a plain Add on one of them
            // throws. Use AddOrReplaceValue for those keys.
            InitializeDefault();
        }

        //---------------------------------------------------------------------

        public void CopyFrom(CustomFieldsDictionary customFieldsDictionary)
        {
            // Clearing first removes default keys missing from the source. Without it, Add would
            // throw on the keys that were seeded.
            Clear();
            foreach (KeyValuePair<string, CustomField> keyValue in customFieldsDictionary)
            {
                Add(keyValue.Key, keyValue.Value);
            }
        }

        /// <summary>
        /// Works for both new and existing keys, so it never throws on a duplicate key.
        /// </summary>
        public void AddOrReplaceValue(string key, CustomField value)
        {
            if (!ContainsKey(key))
            {
                Add(key, value);
            }
            this[key] = value;
        }

        public void InitializeDefault()
        {
            // The placeholders are: state and relative motion get "-" with score -1, vehicle type
            // gets the shared unknown field with its score raised to 1, and the three measurement
            // keys get an empty value with score -1.
            CustomField unknownCustomField = new CustomField("-", -1);
            CustomField unknown = CustomField.UnknownCustomField;
            // CustomField is a struct, so this changes only the local copy, not what
            // UnknownCustomField returns.
            unknown.Score = 1;
            var relMotionUnknown = new CustomField("-", -1);
            CustomField unknownEmptyCustomField = new CustomField(System.String.Empty, -1);

            Add(StateNameKey, unknownCustomField);
            Add(VehicleTypeKey, unknown);
            Add(RelativeMotionKey, relMotionUnknown);
            Add(ContextKey, unknownEmptyCustomField);
            // Reusing one struct value is harmless, because each Add stores its own copy.
            Add(CharactersHeightKey, unknownEmptyCustomField);
            Add(PlateTiltKey, unknownEmptyCustomField);
        }
    }
}
