/*
 * Builds a tree of library entries from a directory on disk. Subdirectories become nested
 * LibraryDirectoryViewModel nodes listed first, followed by one LibraryElementDefinitionViewModel
 * per file that loads. Load failures from files at any depth are collected into a single Errors
 * text rather than stopping the scan.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using FennoVex.helper;

namespace FennoVex.gui.definitions
{
    class LibraryDirectoryViewModel : LibraryItemViewModel
    {
        private readonly List<LibraryItemViewModel> _children;
        public IList<LibraryItemViewModel> Children
        {
            get { return _children; }
        }

        private String _loadErrors = null;
        public String Errors
        {
            get { return _loadErrors; }
        }

        private string _name;
        public override string Name
        {
            get { return _name; }
        }

        private LibraryDirectoryViewModel()
        {
            _children = new List<LibraryItemViewModel>();
        }

        public LibraryDirectoryViewModel(string dirPath)
        {
            _name = Path.GetFileName(dirPath);
            StringBuilder loadErrors = new StringBuilder();

            _children = new List<LibraryItemViewModel>();
            // Subdirectories are taken in the order Directory.GetDirectories returns them, and
            // each one is scanned recursively before any file of this directory. Exceptions from
            // these directory calls are not caught here.
            string[] dirs = Directory.GetDirectories(dirPath);

            foreach (string dir in dirs)
            {
                LibraryDirectoryViewModel libDir = new LibraryDirectoryViewModel(dir);
                if (libDir.Errors != null)
                    loadErrors.Append(libDir.Errors);
                _children.Add(libDir);
            }

            string[] files = Directory.GetFiles(dirPath);
            // Files are sorted naturally, so a name with 2 comes before one with 10.
            Array.Sort(files, new Comparison<String>(NaturalSortHelper.CompareNatural));

            foreach (string file in files)
            {
                LibraryElementDefinitionViewModel elem = null;
                try
                {
                    elem = new LibraryElementDefinitionViewModel(file);
                }
                catch (Exception e)
                {
                    // A file whose definition fails to load is left out of Children, and its path
                    // and exception message are recorded, followed by a blank line.
                    loadErrors.Append(file).Append(": ").AppendLine();
                    loadErrors.Append(e.Message).AppendLine().AppendLine();
                }
                if (elem != null)
                    _children.Add(elem);
            }

            // Errors stays null when nothing failed at this level or below.
            if (loadErrors.Length > 0)
                _loadErrors = loadErrors.ToString();
        }
    }
}
