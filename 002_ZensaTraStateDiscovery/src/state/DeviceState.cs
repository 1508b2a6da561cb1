/*
 * Immutable result pairing a display color with a message, as returned by StateAnalyzer.
 */
using System;
using System.Windows.Media;

namespace ZensaTra.StateDiscovery.state {
    public class DeviceState {
        public Color Color { get; private set; }
        public String Message { get; private set; }

        internal DeviceState(Color col, String msg) {
            Color = col;
            Message = msg;
        }

    }
}
