/*
 * Keeps elements in a sorted observable dictionary keyed by their Name, so lookups, uniqueness
 * checks and renames go through one place. Renaming and free-name generation both rely on each key
 * matching its element's current Name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using FennoVex.elements;
using System.Text.RegularExpressions;

namespace FennoVex.helper
{
    public class ElementNameDictionary : ObservableSortedDictionary<string, Element>
    {
        /// <summary>
        /// The comparer orders entries by key, using the current culture's string comparison.
        /// </summary>
        public ElementNameDictionary() : base(new MyStringComparer()) {}

        public void AddElement(Element el)
        {
            this.Add(el.Name, el);
        }

        public void RemoveElement(Element el)
        {
            this.Remove(el.Name);
        }

        public bool IsValidName(string name)
        {
            return (!this.ContainsKey(name));
        }

        /// <summary>
        /// The element is removed under its old key before its name changes, then added again, so
        /// the stored key matches the new Name.
        /// </summary>
        public void RenameElement(string oldName, string newName)
        {
            Element el = this[oldName];
            this.Remove(oldName);
            el.Name = newName;
            this.AddElement(el);
        }

        /// <summary>
        /// Trailing digits are read as a counter and incremented until the name is unused: "Box7"
        /// tries "Box8" first, "Box07" also gives "Box8", and "Box" with no digits starts at
        /// "Box1".
        /// </summary>
        public string getNextFreeName(string name)
        {
            Regex numre = new Regex(@"(\d)+$");
            Match numma = numre.Match(name);
            string nameNC = "";
            int num = 0;
            if (numma.Success)
            {
                num = int.Parse(numma.ToString());
                num++;
                nameNC = name.Substring(0,numma.Index);
            }
            else 
            {
                nameNC = name;
                num = 1;
            }
            string newName = nameNC + num;
            while (this.ContainsKey(newName))
            {
                num++;
                newName = nameNC + num;
            }
            return newName;
        }

        private class MyStringComparer : IComparer<DictionaryEntry>
        {
            public int Compare(DictionaryEntry x, DictionaryEntry y)
            {
                return (StringComparer.CurrentCulture.Compare(x.Key, y.Key));
            }
        }

    }
}
