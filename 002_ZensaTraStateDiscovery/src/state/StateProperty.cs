/*
 * Rules for one named property: value ranges that map to states, plus an optional color scale with
 * value bounds. GetState serves GetGeneralState, and GetScaleColor serves GetPropertyState.
 */
using System;
using System.Xml.Linq;
using System.Windows.Media;
using System.Collections.Generic;
using System.Globalization;

namespace ZensaTra.StateDiscovery.state {
    public class StateProperty {
        private static readonly IFormatProvider US_CULTURE = CultureInfo.CreateSpecificCulture("en-US");
        /// <summary>
        /// An inclusive range of values mapped to one state.
        /// </summary>
        private struct DoubleStateRange {
            internal double Minimum;
            internal double Maximum;
            internal StateDefinition State;
        }

        public String PropertyName { get; private set; }
        /// <summary>
        /// Ranges in file order. GetState returns the first range that contains the value, so
        /// overlapping ranges resolve to the earlier one, and a value in no range gives null.
        /// </summary>
        private LinkedList<DoubleStateRange> _llRanges;
        private PropertyColorScale _colorScale;
        /// <summary>
        /// Values at these bounds map to 0 and 100 percent on the color scale.
        /// </summary>
        private double _scaleLowerBound;
        private double _scaleUpperBound;
        public bool HasScale { get; private set; }

        private StateProperty() {
            this._llRanges = new LinkedList<DoubleStateRange>();
        }

        public StateDefinition GetState(double value) {
            foreach (DoubleStateRange range in this._llRanges) {
                if (value >= range.Minimum && value <= range.Maximum) {
                    return range.State;
                }
            }
            return null;
        }

        /// <summary>
        /// Rescales the value to a percentage of the bounds: with bounds 20 and 70, value 45 gives
        /// 50 percent. Values beyond the bounds fall outside 0 to 100 and are clamped by the
        /// scale's end stops.
        /// </summary>
        public Color GetScaleColor(double value) {
            double percent = (value - this._scaleLowerBound) * 100 / (this._scaleUpperBound - this._scaleLowerBound);
            return this._colorScale.GetColor(percent);
        }

        public static StateProperty CreateFromXML(XElement xmlStateProp, Dictionary<String, StateDefinition> states, Dictionary<String, PropertyColorScale> dicScales) {
            StateProperty sprop = new StateProperty();
            sprop.PropertyName = xmlStateProp.Attribute("PropertyName").Value;
            foreach (XElement xmlRange in xmlStateProp.Elements("StateRange")) {
                DoubleStateRange range;
                // A missing bound leaves that side open by using the extreme double value.
                range.Minimum = (xmlRange.Attribute("LowerBound") == null) ? double.MinValue : (double)xmlRange.Attribute("LowerBound");
                range.Maximum = (xmlRange.Attribute("UpperBound") == null) ? double.MaxValue : (double)xmlRange.Attribute("UpperBound");
                // The state id must already be defined, or the indexer throws.
                range.State = states[xmlRange.Attribute("State").Value];
                sprop._llRanges.AddLast(range);
            }
            XElement xmlColScale = xmlStateProp.Element("StateColorScale");
            if (xmlColScale != null) {
                String scale = (String)xmlColScale.Attribute("Scale");
                // An absent or unknown Scale name leaves the property without a scale and HasScale
                // false. A known name requires both bounds, or the casts throw.
                if (scale != null && dicScales.ContainsKey(scale)) {
                    sprop._colorScale = dicScales[scale];
                    sprop._scaleLowerBound = (double)xmlColScale.Attribute("LowerBound");
                    sprop._scaleUpperBound = (double)xmlColScale.Attribute("UpperBound");
                    sprop.HasScale = true;
                }
            }
            return sprop;
        }
    }
}
