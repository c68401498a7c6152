/*
 * Keeps an in-memory list of attached folders, each pairing a cloud folder name with a local path,
 * and keeps it in step with the namespace service. Start loads the entries saved in user settings,
 * reconciles them against the list the service returns, starts each folder left in the merged list
 * and registers a local web handler that prints the list. Adding, stopping sync and detaching each
 * call the service first and change the local list only when that call reports success. Lookups by
 * cloud folder name ignore case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using user;
using System.Net;

using Newtonsoft.Json;

namespace PelleNex
{
    public class AttachedFolderMgr
    {
        /// <summary>
        /// Settings key under which saved folder entries are read from user settings.
        /// </summary>
        public const string TagAttachedFolders = "attached_folders";
        /// <summary>
        /// Shared by the static methods; LoadCloudAttachedFolders swaps in a new list instead of
        /// editing this one in place.
        /// </summary>
        static List<AttachedFolder> mAttachedFolders = new List<AttachedFolder>();
        static object mLock = new object();

        /// <summary>
        /// Returns the list object itself, not a copy, and without taking mLock; after
        /// LoadCloudAttachedFolders runs, a reference obtained earlier still points to the replaced
        /// list.
        /// </summary>
        public static List<AttachedFolder> AttachedFolders
        {
            get
            {
                return mAttachedFolders;
            }
        }

        /// <summary>
        /// Order matters here: local entries must be in memory before the cloud reconcile so that
        /// matches keep their existing objects, and the reconcile passes false so nothing is
        /// started twice; the loop afterwards starts the whole merged list once.
        /// </summary>
        public static void Start()
        { 

            GTrace.TraceI("[AttchedFolder][mgr]start");

            

            LoadLocalAttachedFolders();
            LoadCloudAttachedFolders(false);
            foreach (AttachedFolder a in mAttachedFolders)
                a.Start();

            LocalWebServer.AddRequestHandler("/attached/folders",
                new HttpRequestHandler(HandleGetFolders));

        }

        /// <summary>
        /// The handler is removed first, then each folder in the list is stopped under mLock; the
        /// list itself stays in place.
        /// </summary>
        public static void Stop()
        {

            LocalWebServer.RemoveRequestHandler("/attached/folders");

            //we need stop all folder syncing and clean up
            lock (mLock)
            {
                foreach (AttachedFolder a in mAttachedFolders)
                    a.Stop();
            

            }
            GTrace.TraceI("[AttchedFolder][mgr]stop");
        }

        /// <summary>
        /// Case-insensitive match on CloudFolder, so "Docs" and "docs" count as the same folder.
        /// </summary>
        public static bool IsAttachedFolder(string CloudFolder)
        {
            lock (mLock)
            {
                foreach (AttachedFolder i in mAttachedFolders)
                {
                    if (string.Compare(i.CloudFolder, CloudFolder, true) == 0)
                    {

                        return true;

                    }

                }
            }

            return false;
        }

        /// <summary>
        /// Registers the folder with the namespace service through a descriptor holding fixed Guid,
        /// endpoint and local mode values plus this client's instance id, with LocalFolder as Loc.
        /// A null result or Success false returns WR_CODE_UNEXPECTED, with the reason appended when
        /// there is one, and nothing is saved or added.
        /// </summary>
        public static WOSRESULT AddNewAttachedFoler(
            string CloudFolder, string LocalFolder)
        {
            StorageDescriptor descr =
                new StorageDescriptor();

            descr.Name = CloudFolder;
            descr.Guid = "{5F2D946D-EBE5-45ee-8F6E-EC37E9CDFEB5}";
            descr.Endpoint = "http://localhost:8080/localstor/n.svc/";
            descr.HostId = ClientCtrl.InstanceId;
            descr.LocalMode = "Versioned";
            descr.Loc = LocalFolder;

            //let MelreRio know
            Result ret = NamespaceAPI.AddStorage(CloudFolder, descr);

            if (ret == null)
            {

                GTrace.TraceE("[AttchedFolder][mgr][add]" + CloudFolder + "," + LocalFolder
                    + ", failed");

                return new WOSRESULT(WOSRESULT.WR_CODE_UNEXPECTED, "failed to commit");

            }

            if (ret.Success == false)
            {

                GTrace.TraceE("[AttchedFolder][mgr][add]" + CloudFolder + "," + LocalFolder
                    + ", failed:" + ret.Reason);


                return new WOSRESULT(WOSRESULT.WR_CODE_UNEXPECTED, "failed to commit:" + ret.Reason);

            }

            //create a new object and save it to the local disk
            AttachedFolder af = new AttachedFolder(
             LocalFolder, CloudFolder, LinkedFolderType.ATTACHED_FOLDER);

            // Saved and started before it joins the list, so it is already running by the time
            // other methods can find it.
            af.Save();

            af.Start();

            //add it to memory
            lock (mLock)
            {
                mAttachedFolders.Add(af);
            }



            GTrace.TraceI("[AttchedFolder][mgr][add]" + CloudFolder + "," + LocalFolder
                + ", succeed");

            //done with no return value
            return WOSRESULT.WR_SUCCESS;

        }

        /// <summary>
        /// Finds the folder under mLock, then asks the service to stop syncing outside the lock.
        /// Not found returns WR_CODE_NOT_FOUND; a null or failed service result returns
        /// WR_CODE_UNEXPECTED and leaves the local folder running and listed.
        /// </summary>
        public static WOSRESULT StopSyncAttachFolder(string CloudFolder)
        {
            AttachedFolder af = null;

            lock (mLock)
            {
                foreach (AttachedFolder i in mAttachedFolders)
                {
                    if (string.Compare(i.CloudFolder, CloudFolder, true) == 0)
                    {
                        af = i;
                        break;
                    }
                }

                if (af == null)
                {

                    GTrace.TraceE("[AttchedFolder][mgr][stop]" + CloudFolder
                    + ", not found");

                    return new WOSRESULT(WOSRESULT.WR_CODE_NOT_FOUND,
                            FAILED_REASON.DROP_FOLDER_NOT_FOUND.ToString());

                }



            }

            //remove it from the core storage

            Result ret = NamespaceAPI.StopSync(CloudFolder);

            if (ret == null)
            {

                GTrace.TraceE("[AttchedFolder][mgr][stop]" + CloudFolder + "" 
                    + ", failed");


                return new WOSRESULT(WOSRESULT.WR_CODE_UNEXPECTED, "failed to commit");

            }

            if (ret.Success == false)
            {

                GTrace.TraceE("[AttchedFolder][mgr][stop]" + CloudFolder + "" 
                    + ", failed:" + ret.Reason);

                return new WOSRESULT(WOSRESULT.WR_CODE_UNEXPECTED, 
                    "failed to commit:" + ret.Reason);

            }

            // Only reached after the service accepted the request: the folder is stopped before
            // Delete, then dropped from the list under mLock.
            af.Stop();
            af.Delete();

            lock (mLock)
            {
                mAttachedFolders.Remove(af);
            }

            return WOSRESULT.WR_SUCCESS;
        }

        /// <summary>
        /// Same lookup, error codes and local cleanup as StopSyncAttachFolder; the only difference
        /// is that the service call is RemoveStorage instead of StopSync.
        /// </summary>
        public static WOSRESULT DetachFolder(string CloudFolder)
        {

            AttachedFolder af = null;

            lock (mLock)
            {
                foreach (AttachedFolder i in mAttachedFolders)
                {
                    if (string.Compare(i.CloudFolder, CloudFolder, true) == 0)
                    {
                        af = i;
                        break;
                    }



                }

                if (af == null)
                {

                    GTrace.TraceE("[AttchedFolder][mgr][delete]" + CloudFolder
                    + ", not found");

                    return new WOSRESULT(WOSRESULT.WR_CODE_NOT_FOUND,
                            FAILED_REASON.DROP_FOLDER_NOT_FOUND.ToString());

                }



            }

            //remove it from the core storage

            Result ret = NamespaceAPI.RemoveStorage(CloudFolder);

            if (ret == null)
            {

                GTrace.TraceE("[AttchedFolder][mgr][delete]" + CloudFolder + ""
                    + ", failed");

                return new WOSRESULT(WOSRESULT.WR_CODE_UNEXPECTED, "failed to commit");

            }

            if (ret.Success == false)
            {

                GTrace.TraceE("[AttchedFolder][mgr][delete]" + CloudFolder + ""
                    + ", failed:" + ret.Reason);

                return new WOSRESULT(WOSRESULT.WR_CODE_UNEXPECTED,
                    "failed to commit:" + ret.Reason);

            }

            //stop it
            af.Stop();
            af.Delete();

            //remove it from the memory
            lock (mLock)
            {
                mAttachedFolders.Remove(af);
            }

            return WOSRESULT.WR_SUCCESS;

        }


        /// <summary>
        /// Builds a plain-text listing while holding mLock, one line per folder with cloud folder,
        /// local folder, status and type, each followed by a dashed separator, then writes it
        /// outside the lock with content type text/log.
        /// </summary>
        static void HandleGetFolders(HttpListenerContext context)
        {

            StringBuilder sb = new StringBuilder();

            lock (mLock)
            {

                if (mAttachedFolders == null ||
                    mAttachedFolders.Count == 0)
                {
                    sb.AppendLine("No attached folders found");

                }
                else
                {

                    foreach (AttachedFolder i in mAttachedFolders)
                    {
                        sb.AppendLine(i.CloudFolder + ", " + i.LocalFolder + "," + i.Status
                            + "," + i.Type);
                        sb.AppendLine("-----------------------------------------------------------------------------");
                    }
                }

            }

            LocalWebServer.OutputToResponse(context,
                "text/log", sb.ToString());
        }

        /// <summary>
        /// Each stored value is parsed by AttachedFolder.FromString; a value that throws is logged
        /// with its setting name and skipped, and a null result is skipped silently, so one bad
        /// entry does not stop the rest from loading. Entries are appended to the current list.
        /// </summary>
        static void LoadLocalAttachedFolders()
        {
            //this is stored in app, so this will sync per user because this is
            //a user mode operation

            List<NamedValue> folders = CSSettings.GetUserSettings(TagAttachedFolders);

            if (folders == null || folders.Count == 0)
            {

                GTrace.TraceW("[AttchedFolder][mgr][loadlocal]none");

                return;
            }

            foreach (NamedValue local_one in folders)
            {

                try
                {


                    AttachedFolder one = AttachedFolder.FromString(local_one.Value);

                    if (one != null)
                    {

                        GTrace.TraceI("[AttchedFolder][mgr][loadlocal]" +
                            one.CloudFolder + "," + one.LocalFolder + "," + one.Status);

                        mAttachedFolders.Add(one);

                    }


                }
                catch (Exception ex)
                {

                    GTrace.TraceE("[AttchedFolder][mgr][loadlocal]" +
                            local_one.Name + "," + ex.ToString());

                }

            }


        }

        /// <summary>
        /// A service folder whose name matches an existing entry, ignoring case, keeps that entry
        /// object; an unmatched one becomes a new AttachedFolder that is saved, added, and started
        /// only when AutoStart is true; existing entries the service no longer lists are stopped
        /// and deleted. A null or failed result returns early and leaves the list untouched.
        /// Example: memory {A, B} and service {a, C} give the list {A, new C}, and B is deleted.
        /// </summary>
        public static void LoadCloudAttachedFolders(bool AutoStart)
        {
            //first run, which is also an Repair

            AttachedFoldersResult afr = NamespaceAPI.GetAttachedFolders();

            if (afr == null)
            {

                GTrace.TraceE("[AttchedFolder][mgr][loadcloud]failed");

                return;
            }

            if (afr.Success == false)
            {
                GTrace.TraceE("[AttchedFolder][mgr][loadcloud]failed");

                return;

            }

            List<AttachedFolder> local = null;

            lock (mLock)
            {
                //sync the data from cloud to memory and local cache
                local = mAttachedFolders;
                // The old list is kept in local so matched entries can be moved across, and
                // whatever remains afterwards is known to be gone from the service.
                mAttachedFolders = new List<AttachedFolder>();

                foreach (LinkedFolder i in afr.AttachedFolders)
                {

                    bool found = false;

                    foreach (AttachedFolder a in local)
                    {

                        if (string.Compare(a.CloudFolder, i.CloudFolder, true) == 0)
                        {

                            found = true;

                            mAttachedFolders.Add(a);

                            // Removing from local while enumerating it works only because of the
                            // break right after; another step over the changed list would throw.
                            local.Remove(a);

                            GTrace.TraceI("[AttchedFolder][mgr][loadcloud]" +
                            a.CloudFolder + "," + a.LocalFolder + "," +
                            a.Status + "," + a.Type + ", existing");

                            break;

                        }

                    }

                    if (found)
                        continue; //nothing to do

                    //add a new one
                    AttachedFolder n = new AttachedFolder(
                        i.LocalFolder, i.CloudFolder, i.Type);

                    n.Save();

                    mAttachedFolders.Add(n);

                    if (AutoStart)
                        n.Start();

                    GTrace.TraceI("[AttchedFolder][mgr][loadcloud]" +
                            n.CloudFolder + "," + n.LocalFolder + "," +
                            n.Status + "," + n.Type + ", new");

                }

                // Left-overs are stopped and deleted but not carried into the new list, so they
                // drop out of memory.
                foreach (AttachedFolder left in local)
                {

                    //remove this folder, must be deleted
                    GTrace.TraceI("[AttchedFolder][mgr][loadcloud][del]" +
                            left.CloudFolder + "," + left.LocalFolder + "," +
                            left.Status + "," + left.Type + ", new");

                    left.Stop();
                    left.Delete();

                }

            }

        }

    }


}
