/*
 * Plain data holder that pairs a cloud folder path with a local folder path, along with an owner,
 * a host id, a host name and a link type. It has no behavior beyond getting and setting these
 * values.
 */
using System;

namespace PelleNex
{
    public class LinkedFolder
    {
        private string mCloudFolder;
        public string CloudFolder { get { return mCloudFolder; } set { mCloudFolder = value; } }

        private string mLocalFolder;
        public string LocalFolder { get { return mLocalFolder; } set { mLocalFolder = value; } }

        private string mOwnerId;
        public string OwnerId { get { return mOwnerId; } set { mOwnerId = value; } }

        private string mHostId;
        public string HostId { get { return mHostId; } set { mHostId = value; } }

        /// <summary>
        /// New instances default to ATTACHED_FOLDER until Type is set.
        /// </summary>
        private LinkedFolderType mType = LinkedFolderType.ATTACHED_FOLDER;
        public LinkedFolderType Type { get { return mType; } set { mType = value; } }
        
        private string mHostName;
        public string HostName { get { return mHostName; } set { mHostName = value; } }
    }
}
