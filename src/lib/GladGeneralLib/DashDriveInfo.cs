/*
 * Holds a drive's display details (letter, label, quota and cache figures, user, version, website
 * and icon bytes) as plain get/set properties over private fields. Nothing is validated or
 * converted, any property accepts null, and no call order is required.
 */
using System;
using System.Security.Principal;
using System.Runtime.Serialization.Json;
using Microsoft.Win32;
using Utilities;

namespace PelleNex
{
    public class DashDriveInfo
    {
        private string mDriveLetter;
        private string mDriveLabel;
        /// <summary>
        /// This is only a stored flag: the quota fields below can be set whether it is true or
        /// false.
        /// </summary>
        private bool mShowStorageQuota;
        /// <summary>
        /// Quota and size figures are kept as text, so any parsing or arithmetic is left to the
        /// caller, and a non-numeric value is stored as given.
        /// </summary>
        private string mStorageQuotaMB;
        private string mStorageQuotaUsedMB;
        private string mCacheSizeMB;
        private string mUsername;
        private string mVersion;
        private string mWebsite;
        private byte[] mDriveIconBytes;

        public string DriveLetter
        {
            get { return mDriveLetter; }
            set { mDriveLetter = value; }
        }

        public string DriveLabel
        {
            get { return mDriveLabel; }
            set { mDriveLabel = value; }
        }

        public bool ShowStorageQuota
        {
            get { return mShowStorageQuota; }
            set { mShowStorageQuota = value; }
        }

        public string StorageQuotaMB
        {
            get { return mStorageQuotaMB; }
            set { mStorageQuotaMB = value; }
        }

        public string StorageQuotaUsedMB
        {
            get { return mStorageQuotaUsedMB; }
            set { mStorageQuotaUsedMB = value; }
        }

        public string CacheSizeMB
        {
            get { return mCacheSizeMB; }
            set { mCacheSizeMB = value; }
        }

        public string Username
        {
            get { return mUsername; }
            set { mUsername = value; }
        }

        public string Version
        {
            get { return mVersion; }
            set { mVersion = value; }
        }

        public string Website
        {
            get { return mWebsite; }
            set { mWebsite = value; }
        }

        public byte[] DriveIconBytes
        {
            get { return mDriveIconBytes; }
            // This stores the caller's array reference, not a copy, so later changes to that array
            // show through the getter.
            set { mDriveIconBytes = value; }
        }
    }
}
