/*
 * Holds the nodes of the bucket folder tree and the payload of the log-in event. A folder's
 * SubFolders starts empty and is filled by whatever expands it. IsSelected raises PropertyChanged
 * on every set, even when the value does not change. LoggedInEventArgs carries the authenticated
 * client and the bucket names from the connection step to the settings step.
 */
using System.Collections.Generic;
using Amazon.S3;
using Qualeto.Types;

namespace Qualeto.Connector.AmazonS3.Helpers
{
    /// <summary>
    /// A folder of a bucket: its key prefix (Url) and the sub-folders loaded so far.
    /// </summary>
    public class AmazonS3BucketFolder : System.ComponentModel.INotifyPropertyChanged
    {
        private bool _isSelected;

        public AmazonS3BucketFolder(string name, string url)
        {
            Name = name;
            Url = url;
        }

        public string Name { get; }

        /// <summary>
        /// The full key prefix with its trailing slash, such as "a/b/"; Name holds only its last
        /// segment, "b".
        /// </summary>
        public string Url { get; }

        public ThreadSafeObservableCollection<AmazonS3BucketFolder> SubFolders { get; } = new ThreadSafeObservableCollection<AmazonS3BucketFolder>();

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                _isSelected = value;
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
    }

    public class LoggedInEventArgs : System.EventArgs
    {
        public LoggedInEventArgs(AmazonS3Client amazonS3Client, IEnumerable<string> buckets)
        {
            AmazonS3Client = amazonS3Client;
            Buckets = buckets;
        }

        public AmazonS3Client AmazonS3Client { get; }

        public IEnumerable<string> Buckets { get; }
    }
}
