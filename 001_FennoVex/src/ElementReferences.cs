/*
 * Holds one element's name, its layer id and the name of its predecessor element, which the
 * constructor sets together.
 */
using System.Drawing.Imaging;
using System.Windows;
using Microsoft.Win32;
using FennoVex.elements;
using FennoVex.helper;
using FennoVex.resolutions;
using FennoVex.gui.definitions;

namespace FennoVex {
	internal class ElementReferences {
		internal string elementName = "";
		internal int layerID = 0;
		internal string predecessorName = null;

		internal ElementReferences(string name, int id, string predecessor) {
			elementName = name;
			layerID = id;
			predecessorName = predecessor;
		}
	}
}
