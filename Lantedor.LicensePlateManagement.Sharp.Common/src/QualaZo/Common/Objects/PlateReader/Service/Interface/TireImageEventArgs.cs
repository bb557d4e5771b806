/*
 * Event payload for a tire image. The TireRawImage is fixed at construction, while SourceUrl has a
 * public setter and stays null until it is assigned.
 */
using System;

namespace QualaZo.Common.Objects.PlateReader.Service.Interface
{

    public class TireImageEventArgs : EventArgs
    {

        /// <summary>
        /// EventArgs class for Manual Tire capturing in the Service.
        /// Contains the Image itself, as well as a SourceUrl for which client originally requested the image.
        /// </summary>

        public string SourceUrl { get; set; }
        public TireRawImage TireImage { get; private set; }

        public TireImageEventArgs(TireRawImage image)
        {
            TireImage = image;
        }
    }
}
