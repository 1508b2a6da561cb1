/*
 * Carries a pixel patch model's state with no behaviour of its own: DMX channel element counts,
 * universe flags, element components, layers and the selected layer, element names, used
 * definitions and source resolutions.
 */
using System.Collections.Generic;
using FennoVex.elements;
using FennoVex.gui;
using FennoVex.gui.definitions;
using FennoVex.helper;
using FennoVex.resolutions;

namespace FennoVex
{
	public class PixelPatchModelCopy {
		internal int[] _dmxChannelsElementCount;
		internal bool[] _dmxUniversesMoreElements;
		internal LinkedList<ElementComponent> _components;
		internal Layers _layers;
		internal Layer _selectedLayer;
		internal ElementNameDictionary _elementNames;
		internal ObservableDictionary<string,LibraryElementDefinitionViewModel> _usedDefinitions;
		internal SourceResolutionsList _sourceResolutions;
	}
}
