namespace QualaZo.LPR.Interface
{
    /// <summary>
    /// Represent custom field value
    /// </summary>
    public struct CustomField
    {
        public static CustomField UnknownCustomField
        {
            get
            {
                return new CustomField("-", 0f);
            }
        }

        public static CustomField NotProcessedCustomField
        {
            get
            {
                return new CustomField("NotProcessed", 0f);
            }
        }


        //--------------------------------------------------------------------

        /// <summary>
        /// Custom field value
        /// </summary>
        public string Value { get; set; }

        /// <summary>
        /// Score between 0 and 1 that represents the confidence score of the value above
        /// </summary>
        public float Score { get; set; }

        public CustomField(string value)
            : this()
        {
            Value = value;
            Score = 1.0f;
        }

        public CustomField(string value, float score)
            : this()
        {
            Value = value;
            Score = score;
        }
    }
}
