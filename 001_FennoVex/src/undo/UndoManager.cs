/*
 * Snapshot-based undo and redo for a PixelPatchModel: each step holds a full model copy from
 * CreateCopy and is applied with RestoreCopy. CreateStep is called before a change, records the
 * state to return to and clears the redo history. _currentStep holds the snapshot now shown after
 * an undo or redo, or null while the model holds live edits that are in neither stack. Each public
 * operation ends by raising notifications for all four public properties so bound commands and
 * labels refresh.
 */
using System;
using System.ComponentModel;


namespace FennoVex.undo
{
    public class UndoManager : INotifyPropertyChanged
    {
        private PixelPatchModel _model;

        private MaximumSizeStack<UndoSet> _undoSteps;
        private MaximumSizeStack<UndoSet> _redoSteps;
        /// <summary>
        /// Null after CreateStep or Clear. Undo uses this to know it must first snapshot the live
        /// model before leaving it.
        /// </summary>
        private UndoSet _currentStep;

        public bool IsUndoAvailable
        {
            get
            {
                return _undoSteps.Count > 0;
            }
        }

        public bool IsRedoAvailable
        {
            get
            {
                return _redoSteps.Count > 0;
            }            
        }
        
        public string UndoStepName
        {
            get 
            {
                if (_undoSteps.Count > 0)
                {
                    return _undoSteps.Peek().Name;
                }
                else
                    return "";
            }
        }
        public string RedoStepName
        {
            get 
            {
                if (_redoSteps.Count > 0)
                {
                    return _redoSteps.Peek().Name;
                }
                else
                    return "";
            }
        
        }


        internal UndoManager(PixelPatchModel model)
        {
            _model = model;

            // Both stacks are built with a limit of 10 steps.
            _undoSteps = new MaximumSizeStack<UndoSet>(10);
            _redoSteps = new MaximumSizeStack<UndoSet>(10);
        }
       

        /// <summary>
        /// Redo must be cleared here because the redo snapshots lead on from a state before this
        /// new edit and no longer follow from it.
        /// </summary>
        public void CreateStep(string name)
        {
            // create a copy of the current app state which can be restored

            UndoSet undoSet = new UndoSet(name, _model.CreateCopy());
                        
            _currentStep = null;
            _redoSteps.Clear();
            _undoSteps.Push(undoSet);
            NotifyPropertyChanged("UndoStepName");
            NotifyPropertyChanged("RedoStepName");
            NotifyPropertyChanged("IsUndoAvailable");
            NotifyPropertyChanged("IsRedoAvailable");
        }


        /// <summary>
        /// Trace: from live state A, CreateStep stores A and the edit produces B. Undo pops A,
        /// pushes a copy of B onto redo and restores A. Redo then pops B, pushes A back onto undo
        /// and restores B.
        /// </summary>
        public void Undo()
        {
            // this is a trick, because the initial undo step is stored onto the redo stack, and thus is restored when the redo 
            // has reached the last element
            UndoSet undoSet = _undoSteps.Pop();
            if (_currentStep == null)
            {
                _redoSteps.Push(new UndoSet(undoSet.Name, _model.CreateCopy()));
            }
            else
            {
                // The current snapshot redoes the step just undone, so it carries that step's name.
                _redoSteps.Push(new UndoSet(undoSet.Name, _currentStep.ModelCopy));
            }

            _currentStep = undoSet;
            _model.RestoreCopy(undoSet.ModelCopy);

            NotifyPropertyChanged("UndoStepName");
            NotifyPropertyChanged("RedoStepName");
            NotifyPropertyChanged("IsUndoAvailable");
            NotifyPropertyChanged("IsRedoAvailable");
        }

        public void Redo()
        {
            // Nothing here guards against an empty stack, so callers check IsRedoAvailable first;
            // Undo likewise relies on IsUndoAvailable.
            UndoSet undoSet = _redoSteps.Pop();

            // With _currentStep null there is no shown snapshot to keep, so the restore happens
            // without adding an undo entry.
            if (_currentStep == null)     // do Nothing
            {

            }
            else
            {
                // The current snapshot undoes the step being redone, so it carries that step's name.
                _undoSteps.Push(new UndoSet(undoSet.Name, _currentStep.ModelCopy));
                _currentStep = undoSet;
            }

            _model.RestoreCopy(undoSet.ModelCopy);

            NotifyPropertyChanged("UndoStepName");
            NotifyPropertyChanged("RedoStepName");
            NotifyPropertyChanged("IsUndoAvailable");
            NotifyPropertyChanged("IsRedoAvailable");
        }

        /// <summary>
        /// Also resets _currentStep, so the next Undo takes a snapshot of the live model again.
        /// </summary>
        public void Clear()
        {
            _redoSteps.Clear();
            _undoSteps.Clear();
            _currentStep = null;

            NotifyPropertyChanged("UndoStepName");
            NotifyPropertyChanged("RedoStepName");
            NotifyPropertyChanged("IsUndoAvailable");
            NotifyPropertyChanged("IsRedoAvailable");
        }

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged(String propName)
        {
            if (null != PropertyChanged)
                PropertyChanged(this, new PropertyChangedEventArgs(propName));
        }

        #endregion
    }
}
