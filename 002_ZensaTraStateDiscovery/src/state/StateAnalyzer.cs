/*
 * Loads state rules from an XML file and grades DPB devices against them. The constructor reads
 * property sources, states, color scales, default properties and per-device-type property lists.
 * GetGeneralState picks the highest-priority state that any property reaches for a device.
 * GetPropertyState colors one property's value on its scale. Both use the device type's own
 * property list if one exists and fall back to the defaults.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using System.Windows.Media;
using System.Collections.Generic;
using ZensaTra.StateDiscovery.model;
using ZensaTra.StateDiscovery.propsources;

namespace ZensaTra.StateDiscovery.state {
    public class StateAnalyzer {
        /// <summary>
        /// Maps state ids to definitions, including the built-in default state.
        /// </summary>
        private Dictionary<String, StateDefinition> _dicStates;
        /// <summary>
        /// Priority of the last state in the file; reaching it lets GetGeneralState stop early.
        /// </summary>
        private int highestStatePrio = 0;
        private Dictionary<String, PropertyColorScale> _dicColorScales;
        /// <summary>
        /// Per device type, the properties declared for it, followed by the default properties it
        /// does not redefine.
        /// </summary>
        private Dictionary<String, LinkedList<StateProperty>> _dicSpecificProps;
        private LinkedList<StateProperty> _lDefaultProps;
        private Dictionary<String, PropertySource> _dicPropertySources;
        /// <summary>
        /// Distinct names of properties that have a color scale, in the order they first appear:
        /// defaults first, then device entries.
        /// </summary>
        private String[] _scaleProps;
        public string[] DefinedScaleProperties {
            get { return this._scaleProps; }
        }

        /// <summary>
        /// Returned by GetPropertyState whenever no value can be shown.
        /// </summary>
        private static readonly DeviceState UNDEFINED_STATE = new DeviceState(Colors.Gray, "");
        /// <summary>
        /// Priority 0 ranks below every state from the file, since those start at 1.
        /// </summary>
        private static readonly StateDefinition _defaultState = new StateDefinition("default", "#00FF00", 0);

        public static StateDefinition DEFAULT_STATE {
            get { return _defaultState; }
        }

        /// <summary>
        /// Throws on a wrong root element or a missing States, PropertyColorScales or Default
        /// section. It also throws on duplicate source names, state ids (including a state named
        /// "default"), scale ids or device types, because Dictionary.Add rejects repeated keys.
        /// </summary>
        public StateAnalyzer(String fileName) {
            this._dicStates = new Dictionary<string, StateDefinition>();
            this._dicColorScales = new Dictionary<string, PropertyColorScale>();
            this._dicPropertySources = new Dictionary<string, PropertySource>();
            this._lDefaultProps = new LinkedList<StateProperty>();
            this._dicSpecificProps = new Dictionary<string, LinkedList<StateProperty>>();
            XElement root = XDocument.Load(fileName).Root;  //@Root "S3StateDefines"
            if (!root.Name.LocalName.Equals("S3StateDefines")) {
                throw new ArgumentException("file does not seem to be a legal state define file");
            }
            IEnumerable<XElement> xmlPropertySources = root.Elements("PropertySources");
            if (xmlPropertySources != null) {
                foreach (XElement xmlSource in xmlPropertySources.Elements("PropertySource")) {
                    PropertySource source = PropertySource.CreateFromXML(xmlSource);
                    this._dicPropertySources.Add(source.Name, source);
                }
            }
            this._dicStates.Add(DEFAULT_STATE.ID, DEFAULT_STATE);
            // States get priorities 1, 2, 3 and so on in file order, so a later state outranks an
            // earlier one; with three states, highestStatePrio becomes 3.
            int prio = 1;
            foreach (XElement xmlState in root.Element("States").Elements("State")) {
                StateDefinition state = StateDefinition.CreateFromXML(xmlState, prio++);
                this._dicStates.Add(state.ID, state);
            }
            this.highestStatePrio = prio - 1;
            foreach (XElement xmlScale in root.Element("PropertyColorScales").Elements("PropertyColorScale")) {
                PropertyColorScale scale = PropertyColorScale.CreateFromXML(xmlScale);
                this._dicColorScales.Add(scale.ID, scale);
            }
            LinkedList<String> propertiesWithScale = new LinkedList<string>();
            foreach (XElement xmlProp in root.Element("Default").Elements("StateProperty")) {
                StateProperty prop = StateProperty.CreateFromXML(xmlProp, this._dicStates, this._dicColorScales);
                this._lDefaultProps.AddLast(prop);
                if (prop.HasScale) {
                    propertiesWithScale.AddLast(prop.PropertyName);
                }
            }
            // A device type's list puts its own properties first, so GetGeneralState evaluates
            // them before the defaults, and ties go to them.
            foreach (XElement xmlDev in root.Elements("Device")) {
                String type = xmlDev.Attribute("Type").Value;
                LinkedList<StateProperty> props = new LinkedList<StateProperty>();
                foreach (XElement xmlProp in xmlDev.Elements("StateProperty")) {
                    StateProperty prop = StateProperty.CreateFromXML(xmlProp, this._dicStates, this._dicColorScales);
                    props.AddLast(prop);
                    if (prop.HasScale) {
                        propertiesWithScale.AddLast(prop.PropertyName);
                    }
                }
                // A default is appended only when no device property has the same name, so a
                // device entry overrides a default by name.
                foreach (StateProperty defaultProp in this._lDefaultProps) {
                    if (!props.Any(prop => prop.PropertyName.Equals(defaultProp.PropertyName))) {
                        props.AddLast(defaultProp);
                    }
                }
                this._dicSpecificProps.Add(type, props);
            }
            this._scaleProps = propertiesWithScale.Distinct().ToArray();
        }

        /// <summary>
        /// Starts from the default state and adopts a property's state only when its priority is
        /// strictly higher, so among equal priorities the first property in the list names the
        /// reason. Properties without a source, without a value or with no matching range are
        /// skipped.
        /// </summary>
        public DeviceState GetGeneralState(S3DPBDevice device) {
            LinkedList<StateProperty> props = null;
            if (this._dicSpecificProps.ContainsKey(device.Type)) {
                props = this._dicSpecificProps[device.Type];
            } else {
                props = this._lDefaultProps;
            }
            StateDefinition resultState = DEFAULT_STATE;
            String stateReason = "";
            foreach (StateProperty prop in props) {
                if (this._dicPropertySources.ContainsKey(prop.PropertyName)) {
                    double? val = this._dicPropertySources[prop.PropertyName].GetValue(device);
                    if (val.HasValue) {
                        StateDefinition propState = prop.GetState(val.Value);
                        if (propState != null && propState.Priority > resultState.Priority) {
                            resultState = propState;
                            stateReason = prop.PropertyName;
                        }
                    }
                }
                // Once the top priority is reached, no later property can raise it. With no states
                // in the file the top is 0, so the loop stops after the first property.
                if (resultState.Priority == this.highestStatePrio) {
                    break;
                }
            }
            if (resultState == DEFAULT_STATE) {
                return new DeviceState(resultState.Color, "normal state");
            }
            return new DeviceState(resultState.Color, resultState.ID + " due to: " + stateReason);
        }

        /// <summary>
        /// Uses the scale color of the first property of that name in the device's list. An unknown
        /// property, or one without a source or a value, gives the gray undefined state.
        /// </summary>
        public DeviceState GetPropertyState(String property, S3DPBDevice device) {
            LinkedList<StateProperty> props = null; 
            if (this._dicSpecificProps.ContainsKey(device.Type)) {
                props = this._dicSpecificProps[device.Type];
            } else {
                props = this._lDefaultProps;
            }

            StateProperty stateProp = props.FirstOrDefault(prop => prop.PropertyName.Equals(property));
            if (stateProp != null && this._dicPropertySources.ContainsKey(property)) {
                double? val = this._dicPropertySources[property].GetValue(device);
                if (val.HasValue) {
                    Color col = stateProp.GetScaleColor(val.Value);
                    // Small magnitudes use scientific notation: 0.05 shows as "5.00e-002", while
                    // 3.14159 shows as "3.14".
                    String stringVal = (val.Value < 0.1 && val.Value > -0.1) ? val.Value.ToString("e2") : val.Value.ToString("F2");
                    return new DeviceState(col, property + ": " + stringVal);
                }
            }
            return UNDEFINED_STATE;
        }

    }
}
