/*
 * Immutable record of a property change, holding the property name, the old value and the new
 * value, all set in the constructor.
 */
namespace FennoVex.helper {
    using System;

    using FennoVex.elements;

    /// <summary>
    /// Argument des UndoablePropertyChangedHandler.
    /// </summary>
    public class UndoablePropertyChangedEventArgs {
        private String _propName;
        private Object _oldValue;
        private Object _newValue;

        public String PropertyName {
            get { return _propName; }
        }

        public Object OldValue {
            get { return _oldValue;}
        }

        public Object NewValue {
            get { return _newValue; }
        }

        /// <summary>
        /// Values are held as Object, so any type fits and value types are boxed. There are no
        /// setters.
        /// </summary>
        public UndoablePropertyChangedEventArgs(String name,
            Object oldVal, Object newVal) {

            _propName = name;
            _oldValue = oldVal;
            _newValue = newVal;
        }
    }
}
