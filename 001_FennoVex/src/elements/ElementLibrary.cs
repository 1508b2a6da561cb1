/*
 * Builds a dictionary of element definitions keyed by ID. It loads every file under the library
 * path, searching subdirectories too, that matches the template filter. A file that fails to load
 * or parse is skipped. A duplicate ID makes Add throw, which the same catch swallows, so the
 * definition loaded first is kept.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.IO;

namespace FennoVex.elements
{
    public class ElementLibrary : Dictionary<string, ElementDefinition>
    {
        public ElementLibrary()
        {
            // uses recursively all xml files from the library path
            string[] libFiles = Directory.GetFiles(Constants.LIBRARY_PATH, Constants.ELEMENT_TEMPLATE_FILE_FILTER, SearchOption.AllDirectories);
            foreach (string libFile in libFiles)
            {
                try
                {
                    XDocument xmlDef = XDocument.Load(libFile);

                    ElementDefinition def = new ElementDefinition(xmlDef.Root);
                 
                    if (def != null)
                        this.Add(def.ID, def);
                }
                catch (Exception) { }
            }
        }

        public ElementDefinition getElementDefinition(string id)
        {
            // The indexer throws KeyNotFoundException for an unknown ID, so callers can check
            // Contains first.
            return this[id];
        }

        public bool Contains(string id)
        {
            return this.ContainsKey(id);
        }
    }
}
