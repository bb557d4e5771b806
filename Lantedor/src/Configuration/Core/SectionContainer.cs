using System;

namespace Lantedor.Configuration.Core
{
    /// <summary> Event argument used in the <see cref="SectionContainer{TSection}.Changed"/> event.</summary>
    public class SectionChangedEventArgs<TSection> : EventArgs
    {
        /// <summary> Gets the old section that was replaced by a new section. </summary>
        public TSection OldSection { get; private set; }

        /// <summary>
        /// Initializes a new instance of <see cref="SectionChangedEventArgs{TSection}"/> class.
        /// </summary>
        /// <param name="oldSection">The section that is being replaced</param>
        public SectionChangedEventArgs(TSection oldSection)
        {
            OldSection = oldSection;
        }
    }

    /// <summary>
    /// Encapsulates a section from a configuration.
    /// </summary>
    public class SectionContainer<TSection>
    {
        private readonly ConfigurationManager m_manager;
        private TSection m_section;
        private TSection m_clone;

        /// <summary> Occurs when the section is replaced by a new section. </summary>
        public event EventHandler<SectionChangedEventArgs<TSection>> Changed;

        /// <summary> Gets the name of the configuration that this section belongs to. </summary>
        public string ConfigurationName { get; private set; }

        /// <summary> Gets the name of the section that this container is holding. </summary>
        public string SectionName { get; private set; }

        /// <summary>
        /// Gets or sets the section banked by this container.
        /// </summary>
        public TSection Section
        {
            get { return m_section; }
            set
            {
                lock (this)
                {
                    //Save previous section
                    var previousComparison = m_section;

                    //Compare sections while ignoring change tracking. 
                    if (ConfigurationSection.Equals(m_clone, value))
                    {
                        return;
                    }

                    m_section = value;

                    m_clone = ConfigurationSection.Clone(m_section);

                    //Push change to the configuration manager. The save operation may block the caller
                    //for a period of time proportional to the size of the configuration file. The synchronous
                    //write is a deliberate design decision to ensure there is not data loss in the event of 
                    //a non graceful exit.
                    m_manager.SetConfigurationSection(ConfigurationName, SectionName, value);

                    // Raise the changed event
                    Changed.RaiseWithExceptionHandling(this, new SectionChangedEventArgs<TSection>(previousComparison));
                }
            }
        }


        /// <summary>
        /// Initializes a new instance of the <see cref="SectionContainer{TSection}"/> class.
        /// </summary>
        /// <param name="manager">An instance of configuration manager.</param>
        /// <param name="configurationName">The configuration associated with the wrapped section.</param>
        /// <param name="sectionName">The section to watch in the configuration.</param>
        public SectionContainer(ConfigurationManager manager, string configurationName, string sectionName)
        {
            m_manager = manager;
            ConfigurationName = configurationName;
            SectionName = sectionName;

            Configuration configuration = manager.GetConfiguration(configurationName);

            m_section = manager.GetConfigurationSection<TSection>(configurationName, sectionName);
            m_clone = ConfigurationSection.Clone(m_section);

            //Subscribe to Update event.
            manager.ExeConfiguration.Changed += OnConfiguration_Changed;
            configuration.Changed += OnConfiguration_Changed;
        }

        private void OnConfiguration_Changed(object sender, EventArgs e)
        {
            lock (this)
            {
                Configuration config = m_manager.GetConfiguration(ConfigurationName);

                if (config.HasSection(SectionName))
                {
                    var previousSection = m_section;
                    m_section = m_manager.GetConfigurationSection<TSection>(ConfigurationName, SectionName);
                    m_clone = ConfigurationSection.Clone(m_section);

                    if (!ConfigurationSection.Equals(previousSection, m_section))
                    {
                        Changed.RaiseWithExceptionHandling(this, new SectionChangedEventArgs<TSection>(previousSection));
                    }
                }
            }
        }
    }
}
