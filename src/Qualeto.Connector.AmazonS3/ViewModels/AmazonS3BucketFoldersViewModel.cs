/*
 * View model for a window that picks a folder from a tree of bucket folders. The selected folder
 * is found by walking the tree for the first node with IsSelected set. Child folders are loaded on
 * demand through SettingsViewModel, so that property must be assigned before GetSubFolders runs.
 * IsBusy and IsBusyContent raise change notifications so the window can show a busy state while
 * loading.
 */
using ScannerVision.Client.Ui.Common;
using ScannerVision.Client.Ui.Common.ViewModels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Qualeto.Types;
using Qualeto.Connector.AmazonS3.Helpers;
using Qualeto.Connector.AmazonS3.Properties;

namespace Qualeto.Connector.AmazonS3.ViewModels
{
  internal class AmazonS3BucketFoldersViewModel : ViewModelBase
  {
    /// <summary>
    /// Leaves AmazonS3BucketFolders unset, so it must be assigned through the property before
    /// Folder is read.
    /// </summary>
    public AmazonS3BucketFoldersViewModel()
      : base(null)
    {
    }

    public AmazonS3BucketFoldersViewModel(Window owner, ThreadSafeObservableCollection<AmazonS3BucketFolder> s3Folders)
      : base(owner)
    {
      AmazonS3BucketFolders = s3Folders;
    }

    #region Properties

    public string WindowCaption
    {
      get { return Resources.AMAZONS3_FOLDERS; }
    }

    public string SelectButtonCaption
    {
      get { return Resources.SELECT_BUTTON; }
    }

    public string CancelButtonCaption
    {
      get { return Resources.CANCEL; }
    }

    public string ConnectionFailedCaption
    {
      get { return Resources.CONNECTION_FAILED; }
    }

    public ThreadSafeObservableCollection<AmazonS3BucketFolder> AmazonS3BucketFolders { get; set; }

    public AmazonS3SettingsControlViewModel SettingsViewModel { get; set; }

    public AmazonS3BucketFolder SelectedItem { get; set; }

    public string Folder
    {
      get
      {
        // Obtention du dossier sélectionné.
        var selectedFolder = GetSelectedFolder();

        // With no node selected, the result is an empty string rather than null.
        if (selectedFolder == null) return string.Empty;

        var folder = selectedFolder.Url;

        return folder;
      }
    }

    private string _isBusyContent;

    public string IsBusyContent
    {
      get { return _isBusyContent; }
      set
      {
        _isBusyContent = value;
        OnPropertyChanged("IsBusyContent");
      }
    }

    private bool _isBusy;

    public bool IsBusy
    {
      get { return _isBusy; }
      set
      {
        _isBusy = value;
        OnPropertyChanged("IsBusy");
      }
    }

    #endregion Properties

    /// <summary>
    /// Searches depth-first in top-level order. A selected root is returned before its descendants
    /// are checked. For example, with roots A and B, where only A's child A1 is selected, this
    /// returns A1 and never inspects B.
    /// </summary>
    private AmazonS3BucketFolder GetSelectedFolder()
    {
      AmazonS3BucketFolder selectedFolder = null;

      foreach (var folder in AmazonS3BucketFolders)
      {
        if (folder.IsSelected)
        {
          return folder;
        }
        selectedFolder = GetSelectedSubFolder(folder);
        if (selectedFolder != null)
        {
          break;
        }
      }

      return selectedFolder;
    }

    /// <summary>
    /// Recursive. Returns null for a leaf or for any subtree with no selected node.
    /// </summary>
    private static AmazonS3BucketFolder GetSelectedSubFolder(AmazonS3BucketFolder folder)
    {
      foreach (var subFolder in folder.SubFolders)
      {
        if (subFolder.IsSelected)
        {
          return subFolder;
        }
        var selectedSubFolder = GetSelectedSubFolder(subFolder);


        if (selectedSubFolder != null)
        {
          return selectedSubFolder;
        }
      }
      return null;
    }

    public async Task GetSubFolders(AmazonS3BucketFolder selectedFolder)
    {
      IsBusyContent = Resources.LOADING_FOLDERS;
      IsBusy = true;

      try
      {
        Mouse.OverrideCursor = Cursors.Wait;
        SelectedItem = selectedFolder;

        // Fetches only when the folder has no children yet, so populated folders are not queried
        // again. A folder that truly has no subfolders is queried each time.
        if (selectedFolder.SubFolders.Count == 0)
        {
          var subFolders = await SettingsViewModel.GetFolders(selectedFolder);

          foreach (var item in subFolders)
          {
            selectedFolder.SubFolders.Add(item);
          }
        }
      }
      catch 
      {
        // Clears the busy state and wait cursor before the modal alert, so the alert is not shown
        // under a wait cursor. The finally block then resets them again.
        IsBusy = false;
        Mouse.OverrideCursor = null;
        TelerikWindowManager.Alert(AmazonS3Constants.MessageBoxCaption, ConnectionFailedCaption);
      }
      finally
      {
        Mouse.OverrideCursor = null;
        IsBusy = false;
      }
    }
  }
}
