/*
 * A bindable tree node for a Google Drive folder, holding its id, drive id, name, folder kind and
 * root flag. Each setter raises a property-change notification so bound views update. Children and
 * Parents start empty, and callers fill them to form the tree. Sort reorders only the direct
 * children by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ScannerVision.Client.Ui.Common.ViewModels;

namespace Qualeto.Connector.GoogleDrive.Model
{
    public class GoogleDriveFolder : ViewModelBase
    {
        private string _name;
        private string _id;
        private string _driveId;
        private FolderType _folderType;
        private bool _isRoot;
        /// <summary>
        /// No argument is passed to the base view model.
        /// </summary>
        public GoogleDriveFolder() : base(null)
        {
            Children = new List<GoogleDriveFolder>();
            Parents = new List<GoogleDriveFolder>();
        }

        public string DriveId
        {
            get { return _driveId; }
            set
            {
                _driveId = value; 
                OnPropertyChanged("DriveId");
            }
        }

        public string Id
        {
            get { return _id; }
            set
            {
                _id = value; OnPropertyChanged("Id");
            }
        }

        public string Name
        {
            get { return _name; }
            set
            {
                _name = value; OnPropertyChanged("Name");
            }
        }

        public FolderType FolderType
        {
            get { return _folderType; }
            set { _folderType = value; OnPropertyChanged("FolderType"); }
        }

        public bool IsRoot
        {
            get { return _isRoot; }
            set { _isRoot = value; OnPropertyChanged("IsRoot"); }
        }

        /// <summary>
        /// The reference cannot be replaced, but the list itself can be filled by callers.
        /// </summary>
        public IList<GoogleDriveFolder> Parents { get; }
        public IList<GoogleDriveFolder> Children { get; private set; }

        /// <summary>
        /// Sort replaces Children with a new list instead of reordering in place, so code holding
        /// the old list does not see the new order. It then raises a Children notification.
        /// </summary>
        public void Sort()
        {
            // Names are compared case-insensitively with the invariant culture; for example
            // "beta", "Alpha" becomes "Alpha", "beta".
            Children = Children.OrderBy(x => x.Name, StringComparer.InvariantCultureIgnoreCase).ToList();
            OnPropertyChanged("Children");
        }
    }
}
