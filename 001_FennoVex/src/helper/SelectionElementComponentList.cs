using System.Collections.Generic;
using System.Collections;
using FennoVex.elements;

namespace FennoVex.helper
{
    /// <summary>
    /// Ordered selection that also keeps each element's Selected flag in sync, so add and remove
    /// elements through this class rather than setting the flag directly.
    /// </summary>
    public class SelectionElementComponentList : IEnumerable<ElementComponent>
    {
        private LinkedList<ElementComponent> llSelection;

        public int Count
        {
            get
            {
                return llSelection.Count;
            }
        }

        public bool ContainsElements
        {
            get
            {
                return (llSelection.Count > 0);
            }
        }

        public SelectionElementComponentList()
        {
            llSelection = new LinkedList<ElementComponent>();
        }

        public void Add(ElementComponent el)
        {
            // No duplicate check: adding an element twice stores it twice, and one Remove then
            // clears its flag while a copy stays in the list.
            el.Selected = true;
            llSelection.AddLast(el);
        }

        public void Remove(ElementComponent el)
        {
            // The flag is only cleared when the element was actually in the list.
            if (llSelection.Remove(el))
            {
                el.Selected = false;
            }
        }

        public void Clear()
        {
            // Flags are cleared before emptying the list so no element is left marked as selected.
            foreach (ElementComponent el in llSelection)
            {
                el.Selected = false;
            }
            llSelection.Clear();
        }

        /// <summary>
        /// Returns the exactly selected object or null, if nothing is selected or more than one is selected
        /// </summary>
        /// <returns>exactly selected element or null</returns>
        public ElementComponent getSelectedElementComponent()
        {
            if (llSelection.Count == 1)
                return llSelection.First.Value;
            else
                return null;
        }

        /// <summary>
        /// Returns the exactly selected object or null, if nothing is selected, more than one is selected or an ElementGroup is selected
        /// </summary>
        /// <returns>exactly selected element or null</returns>
        public Element GetSelectedElement()
        {
            if (llSelection.Count == 1)
            {
                // Returns null when the single selected item is not an Element, for example a
                // group.
                return llSelection.First.Value as Element;
            }
            else
            {
                return null;
            }
        }

        #region IEnumerable<ElementComponent> Members

        public IEnumerator<ElementComponent> GetEnumerator()
        {
            return llSelection.GetEnumerator();
        }

        #endregion

        #region IEnumerable Members

        IEnumerator IEnumerable.GetEnumerator()
        {
            return llSelection.GetEnumerator();
        }

        #endregion
    }
}
