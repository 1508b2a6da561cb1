/*
 * Holds one device together with values attached to it afterwards: a library element definition, a
 * universe and channel number, and a mapped element.
 */
using FennoVex.elements;
using ZensaTra.StateDiscovery.model;

namespace FennoVex.helper
{
    internal class AnalyzedS3DPBDevice
    {
        public S3DPBDevice Device
        {
            // Only the constructor assigns it, while the other properties stay writable from
            // outside.
            get; private set;
        }

        public ElementDefinition LibraryDefinition
        {
            get; set;
        }

        public int Universe
        {
            get; set;
        }

        public int Channel
        {
            get; set;
        }

        public Element MappedElement
        {
            get; set;
        }

        internal AnalyzedS3DPBDevice(S3DPBDevice device)
        {
            Device = device;
        }
    }
}
