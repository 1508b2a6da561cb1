namespace FennoVex.helper {
    using FennoVex.elements;

    using ZensaTra.StateDiscovery.model;

    /// <summary>
    /// Verknüpft ein Element mit einem zugeordneten Gerät.
    /// </summary>
    internal class DeviceMappedElement {
        /// <summary>
        /// Definiert das Element.
        /// </summary>
        public Element Element { get; private set; }

        /// <summary>
        /// Definiert das S3DPBDevice.
        /// </summary>
        public S3DPBDevice Device { get; private set; }

        /// <summary>
        /// Pairs an element with a device, both set once here and read only afterwards.
        /// </summary>
        internal DeviceMappedElement(Element el, S3DPBDevice dev) {
            Element = el;
            Device = dev;
        }
    }
}
