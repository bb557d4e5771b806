using System;
using System.Collections.Generic;
using System.Linq;
using Lantedor.LicensePlateManagement.PlateReader.Configuration.IO;
using Lantedor.LicensePlateManagement.PlateReader.DaldeNia.Entities;
using Lantedor.LicensePlateManagement.PlateReader.DaldeNia.Streaming;
using Lantedor.LicensePlateManagement.Sharp.Common.DaldeNia.Commands;
using Lantedor.LicensePlateManagement.Sharp.Common.DaldeNia.Entities;
using Lantedor.LicensePlateManagement.Sharp.Common.DaldeNia.Streaming;
using QualaZo.Common.Objects.PlateReader.Interface;
using Sharp.General;

namespace Lantedor.LicensePlateManagement.PlateReader.DaldeNia
{
    /// <summary>
    /// The plate reader as a DaldeNia unit: its video inputs, input and output pins, parameters
    /// and event streams.
    /// </summary>
    public class Unit : IUnit
    {
        public delegate Unit Factory(IPlateReaderManager plateReaderManager, IFileSystem fileSystem);

        private readonly IPlateReaderManager m_plateReaderManager;
        private readonly IFileSystem m_fileSystem;
        private readonly Dictionary<int, EventStream> m_eventStreams = new Dictionary<int, EventStream>();
        private int m_lastEventStreamId;

        public Unit(IPlateReaderManager plateReaderManager, IFileSystem fileSystem)
        {
            m_plateReaderManager = plateReaderManager;
            m_fileSystem = fileSystem;
        }

        public string CompanyName { get; set; }

        public string ModelName { get; set; }

        public string ProductType { get; set; }

        public string Name => $"{CompanyName} {ModelName}";

        public bool IsIts { get; set; }

        public IList<IInputPin> InputPins { get; } = new List<IInputPin>();

        public IList<IOutputPin> OutputPins { get; } = new List<IOutputPin>();

        public IList<IVideoInput> VideoInputs { get; } = new List<IVideoInput>();

        public IList<string> MjpegVideoStreams { get; set; } = new List<string>();

        public IList<string> RtspVideoStreams { get; } = new List<string>();

        public void AddRange(IEnumerable<Entity> entities)
        {
            foreach (var entity in entities)
            {
                if (entity is IInputPin inputPin)
                {
                    InputPins.Add(inputPin);
                }
                else if (entity is IOutputPin outputPin)
                {
                    OutputPins.Add(outputPin);
                }
                else if (entity is IVideoInput videoInput)
                {
                    VideoInputs.Add(videoInput);
                }
            }
        }

        /// <summary>
        /// "name=value" lines for the parameters asked; an unknown one is reported as not supported.
        /// </summary>
        public string GetParameterValues(IEnumerable<string> parameterList)
        {
            var values = Parameters();
            var result = new ParameterPairList();
            foreach (string parameter in parameterList)
            {
                result.Add(new ParameterPair(parameter, values.TryGetValue(parameter, out string value) ? value : string.Empty));
            }

            return result.GetDaldeNiaString();
        }

        /// <summary>
        /// The unit's parameters are read-only: each one given is reported as not supported.
        /// </summary>
        public string SetParameterValues(ParameterPairList parameterList)
        {
            var result = new ParameterPairList();
            result.AddRange(parameterList.Select(pair => new ParameterPair(pair.Parameter, string.Empty)));
            return result.GetDaldeNiaString();
        }

        /// <summary>
        /// Opens an event stream, or changes the subscriptions of the one the command names.
        /// </summary>
        public IEventStream HandleCommand(EventStreamCommand command)
        {
            lock (m_eventStreams)
            {
                if (!m_eventStreams.TryGetValue(command.EventStreamId, out EventStream eventStream))
                {
                    int eventStreamId = ++m_lastEventStreamId;
                    eventStream = new EventStream(eventStreamId, InputPins, () => Remove(eventStreamId));
                    m_eventStreams.Add(eventStream.Id, eventStream);
                }

                eventStream.Apply(command);
                return eventStream;
            }
        }

        public void Dispose()
        {
            foreach (var entity in InputPins.Concat<object>(OutputPins).Concat(VideoInputs).OfType<IDisposable>())
            {
                entity.Dispose();
            }
        }

        private Dictionary<string, string> Parameters()
        {
            return new Dictionary<string, string>
            {
                { nameof(CompanyName), CompanyName },
                { nameof(ModelName), ModelName },
                { nameof(ProductType), ProductType },
                { nameof(IsIts), IsIts.ToString() },
                { nameof(InputPins), InputPins.Count.ToString() },
                { nameof(OutputPins), OutputPins.Count.ToString() },
                { nameof(VideoInputs), VideoInputs.Count.ToString() }
            };
        }

        private void Remove(int eventStreamId)
        {
            lock (m_eventStreams)
            {
                m_eventStreams.Remove(eventStreamId);
            }
        }
    }
}
