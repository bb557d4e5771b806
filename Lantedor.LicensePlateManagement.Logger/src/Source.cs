/*
 * Holds one log source for data-contract serialization: name, minimum severity level, selection
 * flag and expiry time. Assigning the expiry recomputes selection from whether that time is still
 * in the future, and changes to selection or level raise PropertyChanged.
 */
using System;
using System.Runtime.Serialization;
using System.ComponentModel;

namespace Lantedor.LicensePlateManagement.Logger
{
    /// <summary>
    /// Logging source
    /// </summary>
    [DataContract]
    public class Source : INotifyPropertyChanged
    {
        [DataMember]
        public DateTime ExpiresOn
        {
            get { return m_expiresOn; }
            set
            {
                m_expiresOn = value;
                // A future expiry selects the source and a past one deselects it; only IsSelected
                // raises a change notice here, not ExpiresOn.
                IsSelected = this.IsActive;
            }
        }

        private DateTime m_expiresOn;

        public bool IsActive
        {
            // The comparison ignores DateTime.Kind, so ExpiresOn should hold a UTC time; the
            // default value, DateTime.MinValue, means inactive.
            get { return DateTime.UtcNow < ExpiresOn; }
        }

        [DataMember]
        public bool IsSelected
        {
            get { return m_isSelected; }
            set
            {
                m_isSelected = value;
                OnPropertyChanged("IsSelected");
            }
        }

        private bool m_isSelected = false;

        /// <summary>
        /// Minimum severity level at which we log for the source
        /// </summary>
        [DataMember]
        public SeverityLevels Level
        {
            get { return m_level; }
            set
            {
                // Mandatory is OR-ed into every assigned level, so it can never be cleared.
                m_level = value | SeverityLevels.Mandatory;
                OnPropertyChanged("Level");
            }
        }
        private SeverityLevels m_level = SeverityLevels.Mandatory;

        [DataMember]
        public string Name { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }


        /// <summary>
        /// Clone the source object
        /// </summary>
        /// <returns>A copy of the source object</returns>
        public Source Clone()
        {
            // ExpiresOn is set last, so its setter replaces the copied IsSelected with whether the
            // copy is still active.
            return new Source
            {
                Name = this.Name,
                Level = this.Level,
                IsSelected = this.IsSelected,
                ExpiresOn = this.ExpiresOn,
            };
        }
    }
}
