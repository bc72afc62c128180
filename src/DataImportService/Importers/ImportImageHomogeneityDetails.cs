/*
 * Holds the properties imported images are compared on: pixel size, channel, plane and time-frame
 * counts, and pixel format. Equality covers all five fields, so two instances match only when
 * every property matches, and the hash mixes the same five values.
 */
using System;
using System.Windows.Media;

namespace Maps.Plugins.Services.DataImportService.Importers
{
    class ImportImageHomogeneityDetails
    {
        /// <summary>
        /// Pixel size is NaN here, but double.Equals treats NaN as equal to NaN, so Empty still
        /// equals another instance built with NaN, zero counts and the default format.
        /// </summary>
        public static ImportImageHomogeneityDetails Empty = new ImportImageHomogeneityDetails(Double.NaN, 0, 0, 0, PixelFormats.Default);

        public double pixelSize;
        public int numChannels;
        public PixelFormat pixelFormat;
        public int numPlanes;
        public int numTimeFrames;

        public ImportImageHomogeneityDetails(double pixelSize, int numChannels, int numPlanes, int numTimeFrames, PixelFormat pixelFormat)
        {
            this.pixelSize = pixelSize;
            this.numChannels = numChannels;
            this.numPlanes = numPlanes;
            this.numTimeFrames = numTimeFrames;
            this.pixelFormat = pixelFormat;
        }

        public override bool Equals(object obj)
        {
            // Requires the exact runtime type, so an instance of a derived type never equals a
            // base instance.
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }

            ImportImageHomogeneityDetails other = (ImportImageHomogeneityDetails)obj;

            return (pixelSize.Equals(other.pixelSize) && numChannels.Equals(other.numChannels) && numPlanes.Equals(other.numPlanes) && pixelFormat.Equals(other.pixelFormat) && numTimeFrames.Equals(other.numTimeFrames));
        }

        public override int GetHashCode()
        {
            return pixelSize.GetHashCode() ^ numChannels.GetHashCode() ^ numPlanes.GetHashCode() ^ numTimeFrames.GetHashCode() ^ pixelFormat.GetHashCode();
        }

    }
}
