/*
 * Registers the /mmc/ URL paths with LocalWebServer and answers each one, giving a web UI
 * generated styling, script variables and JSON views of folder, lock, setting and sync-task state,
 * plus actions that change that state. Start must run once before requests arrive. After that,
 * each request flows from the server to one static handler, which reads its input either as a JSON
 * object through ParsePostData or as raw body text, calls a manager class, and replies. Most
 * replies go through LocalWebServer.SendResponse with a WebResultCode and either serialized JSON
 * or a WebError whose Message carries the failure reason; the CSS and script endpoints write
 * directly through OutputToResponse. The class keeps no state of its own, and the data it reports
 * is read from other classes at request time.
 */
using System;
using System.Text;
using System.Net;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Diagnostics;

using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Newtonsoft.Json.Linq;

using user;

namespace PelleNex
{
    /// <summary>
    /// Every member is static and the class declares no fields, so concurrent requests share
    /// nothing here beyond what the called manager classes share.
    /// </summary>
    public class MMCHandlers
    {
        // This static function map mmc url handlers and load when our web-server started
        // So the AddRequestHandler will not be concurrent when GET/POST comes
        #region Handlers List
        public static void Start()
        {
            // Served through OutputToResponse as text/css; the color is read from branding on
            // every request, so a changed product color shows on the next load.
            LocalWebServer.AddRequestHandler("/mmc/main.css", new HttpRequestHandler(HandleGetCCS));
            LocalWebServer.AddRequestHandler("/mmc/session.js", new HttpRequestHandler(HandleSessionJS));
            // Both scripts are rebuilt on every request from the current ClientCtrl and branding
            // values, so they reflect the session as it stands at that moment.
            LocalWebServer.AddRequestHandler("/mmc/branding.js", new HttpRequestHandler(HandleBrandingJS));

            // The dashboard paths, the purge-cache path and sys_info share this block, but only
            // sys_info computes anything; the first three reply Success with a default WebError.
            LocalWebServer.AddRequestHandler("/mmc/dashboard_info.js", new HttpRequestHandler(HandleGetDashboardInfo));
            LocalWebServer.AddRequestHandler("/mmc/dashboard_status_info.js", new HttpRequestHandler(HandleGetDashboardStatusInfo));
            LocalWebServer.AddRequestHandler("/mmc/dashboard_purge_cache.js", new HttpRequestHandler(HandlePurgeCache));
            LocalWebServer.AddRequestHandler("/mmc/sys_info.js", new HttpRequestHandler(HandleSysInfo));

            // Attached-folder actions read a JSON body: add expects cloudName and folderPath,
            // while stop and detach expect folderName.
            LocalWebServer.AddRequestHandler("/mmc/attached_folders.js", new HttpRequestHandler(HandleGetAttachedFolders));
            LocalWebServer.AddRequestHandler("/mmc/add_attached_folder.js", new HttpRequestHandler(HandleAddAttachedFolder));
            LocalWebServer.AddRequestHandler("/mmc/stop_attached_folder.js", new HttpRequestHandler(HandleStopAttachedFolder));
            LocalWebServer.AddRequestHandler("/mmc/detach_folder.js", new HttpRequestHandler(HandleDetachedFolder));

            // The excluded and offline folder paths, both list and add, are all answered with
            // Success and a default WebError.
            LocalWebServer.AddRequestHandler("/mmc/excluded_folders.js", new HttpRequestHandler(HandleGetExcludedFolders));
            LocalWebServer.AddRequestHandler("/mmc/add_excluded_folder.js", new HttpRequestHandler(HandleAddExcludedFolder));

            LocalWebServer.AddRequestHandler("/mmc/offline_folders.js", new HttpRequestHandler(HandleGetOfflineFolders));
            LocalWebServer.AddRequestHandler("/mmc/add_offline_folder.js", new HttpRequestHandler(HandleAddOfflineFolder));

            // The two list handlers here return FileLock arrays, while check_out and check_in read
            // a filePath key from a JSON body; delete_lock only replies Success.
            LocalWebServer.AddRequestHandler("/mmc/locked_files.js", new HttpRequestHandler(HandleGetLockedFiles));
            LocalWebServer.AddRequestHandler("/mmc/delete_lock.js", new HttpRequestHandler(HandleDeleteLock));
            LocalWebServer.AddRequestHandler("/mmc/pending_checkins.js", new HttpRequestHandler(HandleGetPendingCheckinFiles));
            LocalWebServer.AddRequestHandler("/mmc/check_out.js", new HttpRequestHandler(HandleCheckOut));
            LocalWebServer.AddRequestHandler("/mmc/check_in.js", new HttpRequestHandler(HandleCheckIn));

            LocalWebServer.AddRequestHandler("/mmc/settings.js", new HttpRequestHandler(HandleGetSettings));
            LocalWebServer.AddRequestHandler("/mmc/save_setting.js", new HttpRequestHandler(HandleSaveSetting));
            // Pause, resume and start-now take no input; sync_status returns the serialized sync
            // TaskInfo.
            LocalWebServer.AddRequestHandler("/mmc/sync_status.js", new HttpRequestHandler(HandleGetSyncStatus));
            LocalWebServer.AddRequestHandler("/mmc/pause_sync.js", new HttpRequestHandler(HandlePasuSync));
            LocalWebServer.AddRequestHandler("/mmc/resume_sync.js", new HttpRequestHandler(HandleResumeSync));
            LocalWebServer.AddRequestHandler("/mmc/startnow_sync.js", new HttpRequestHandler(HandleStartNowSync));

            // Start, pause and resume read the whole raw body as a task id, not JSON; refresh
            // takes no input.
            LocalWebServer.AddRequestHandler("/mmc/refresh_scheduled_tasks.js", new HttpRequestHandler(HandleGetScheduledTasks));
            LocalWebServer.AddRequestHandler("/mmc/start_scheduled_task.js", new HttpRequestHandler(HandleStartScheduledTask));
            LocalWebServer.AddRequestHandler("/mmc/pause_scheduled_task.js", new HttpRequestHandler(HandlePauseScheduledTask));
            LocalWebServer.AddRequestHandler("/mmc/resume_scheduled_task.js", new HttpRequestHandler(HandleResumeScheduledTask));

            // Sub-task endpoints also read a raw text body: a task id alone, or, for delete, a
            // task id and an index separated by a newline.
            LocalWebServer.AddRequestHandler("/mmc/subtasks_summary.js", new HttpRequestHandler(HandleGetSubTasksSummary));
            LocalWebServer.AddRequestHandler("/mmc/running_subtasks.js", new HttpRequestHandler(HandleGetRunningSubTasks));
            LocalWebServer.AddRequestHandler("/mmc/pending_subtasks.js", new HttpRequestHandler(HandleGetPendingSubTasks));
            LocalWebServer.AddRequestHandler("/mmc/failed_subtasks.js", new HttpRequestHandler(HandleGetFailedSubTasks));
            LocalWebServer.AddRequestHandler("/mmc/delete_subtask.js", new HttpRequestHandler(HandleDeleteSubtask));
        }
        #endregion
        #region COMMON_HELPERS
        /// <summary>
        /// Builds the theme stylesheet from the branding color. The six hex digits are split into
        /// red, green and blue pairs, each pair is converted to a decimal byte, and the resulting
        /// r,g,b triple is put into every rgba() rule, so all classes share one hue at different
        /// opacities. For the fallback 0063b1, the pairs 00, 63 and b1 become 0, 99 and 177, giving
        /// rgba(0,99,177,0.50) for the 50 class.
        /// </summary>
        private static void HandleGetCCS(HttpListenerContext context)
        {
            // Starting from empty strings lets the length check below run even when no branding
            // color is set.
            string colorHexRed = "", colorHexGreen = "", colorHexBlue = "";
            string devcolor = "";

            // A null branding value leaves devcolor as the empty string, which the length check
            // below then replaces.
            string mccolor = BrandingMgrBase.ProductColodCode;
            if (mccolor != null)
            {
                devcolor = mccolor;
            }

            // Substring(4, 2) needs at least six characters, so any other length falls back to the
            // default. A six-character value that is not hexadecimal still reaches Convert.ToByte,
            // which throws FormatException, and this method has no catch around it.
            if (devcolor.Length != 6)
            {
                devcolor = "0063b1";
            }

            Trace.WriteLine("[cshell][websvr]HandleGetCCS:" + devcolor);

            colorHexRed = devcolor.Substring(0, 2);
            colorHexGreen = devcolor.Substring(2, 2);
            colorHexBlue = devcolor.Substring(4, 2);

            // The {0:0} format on a byte prints the plain integer, so the triple reads like
            // 0,99,177, with no padding and no hex digits.
            string strActualCCS = string.Format("{0:0},{1:0},{2:0}",
                                                Convert.ToByte(colorHexRed, 16),
                                                Convert.ToByte(colorHexGreen, 16),
                                                Convert.ToByte(colorHexBlue, 16));

            #region CSS_STRUCTURE
            // The rules carry a literal {0} token and are filled with Replace rather than
            // string.Format, because the CSS braces in every rule would make string.Format throw a
            // FormatException.
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.AppendLine(".mainbgcolor {  background-color: rgba({0},1) !important;}");
            stringBuilder.AppendLine(".mainbgcolor98 {  background-color: rgba({0},0.98) !important;}");
            stringBuilder.AppendLine(".mainbgcolor75 {  background-color: rgba({0},0.75) !important;}");
            stringBuilder.AppendLine(".mainbgcolor64 {  background-color: rgba({0},0.64) !important;}");
            stringBuilder.AppendLine(".mainbgcolor50 {  background-color: rgba({0},0.50) !important;}");
            stringBuilder.AppendLine(".mainbgcolor32 {  background-color: rgba({0},0.32) !important;}");
            stringBuilder.AppendLine(".mainbgcolor16 {  background-color: rgba({0},0.16) !important;}");
            stringBuilder.AppendLine(".mainbgcolor10 {  background-color: rgba({0},0.10) !important;}");
            stringBuilder.AppendLine(".mainbgcolor8 {  background-color: rgba({0},0.08) !important;}");
            // The extra \n\n after AppendLine's own newline leaves blank lines between rule
            // groups; they only change how the output reads, not how it applies.
            stringBuilder.AppendLine(".mainbgcolor2 {  background-color: rgba({0},0.02) !important;}\n\n");

            stringBuilder.AppendLine(".mainbordercolor {  border-color: rgba({0},1) !important;}");
            stringBuilder.AppendLine(".mainbordercolor98 {  border-color: rgba({0},0.98) !important;}");
            stringBuilder.AppendLine(".mainbordercolor75 {  border-color: rgba({0},0.75) !important;}");
            stringBuilder.AppendLine(".mainbordercolor64 {  border-color: rgba({0},0.64) !important;}");
            stringBuilder.AppendLine(".mainbordercolor50 {  border-color: rgba({0},0.50) !important;}");
            stringBuilder.AppendLine(".mainbordercolor32 {  border-color: rgba({0},0.32) !important;}");
            stringBuilder.AppendLine(".mainbordercolor16 {  border-color: rgba({0},0.16) !important;}");
            stringBuilder.AppendLine(".mainbordercolor8 {  border-color: rgba({0},0.08) !important;}");
            stringBuilder.AppendLine(".mainbordercolor2 {  border-color: rgba({0},0.02) !important;}\n\n");

            stringBuilder.AppendLine(".maintextcolor {  color: rgba({0},1) !important;}");
            stringBuilder.AppendLine(".maintextcolor98 {  color: rgba({0},0.98) !important;}");
            stringBuilder.AppendLine(".maintextcolor75 {  color: rgba({0},0.75) !important;}");
            stringBuilder.AppendLine(".maintextcolor64 {  color: rgba({0},0.64) !important;}");
            stringBuilder.AppendLine(".maintextcolor50 {  color: rgba({0},0.50) !important;}");
            stringBuilder.AppendLine(".maintextcolor32 {  color: rgba({0},0.32) !important;}");
            stringBuilder.AppendLine(".maintextcolor16 {  color: rgba({0},0.16) !important;}");
            stringBuilder.AppendLine(".maintextcolor8 {  color: rgba({0},0.08) !important;}");
            stringBuilder.AppendLine(".maintextcolor2 {  color: rgba({0},0.02) !important;}");

            stringBuilder.AppendLine(".mainbgcolor10onhover:hover {  background-color: rgba({0},0.10) !important;}");
            stringBuilder.AppendLine(".mainbgcolor10onfocus:focus {  background-color: rgba({0},0.10) !important;}");
            stringBuilder.AppendLine(".mainbordercolor40onhover:hover {  border-color: rgba({0},0.40) !important;}");
            stringBuilder.AppendLine(".mainbordercolor40onfocus:focus {  border-color: rgba({0},0.40) !important;}");
            
            stringBuilder.AppendLine(".mainborderbottomcolor40onhover:hover {  border-bottom-color: rgba({0},0.40) !important;}");
            stringBuilder.AppendLine(".mainborderbottomcolor40onfocus:focus {  border-bottom-color: rgba({0},0.40) !important;}");
            stringBuilder.AppendLine(".mainborderbottomcoloronhover:hover {  border-bottom-color: rgba({0},1) !important;}");

            stringBuilder.AppendLine(".maintextcolor50onhover:hover {  color: rgba({0},0.50) !important;}");
            stringBuilder.AppendLine(".maintextcolor50onfocus:focus {  color: rgba({0},0.50) !important;}");

            stringBuilder.AppendLine(".sidebarfontwt {  font-weight: 400 !important;}");

            stringBuilder.AppendLine(".gladbtn {  color: rgba({0},1) !important; background-color:white;}");

            // This rule holds three tokens; Replace substitutes every occurrence, so all three
            // shadow declarations get the same color.
            stringBuilder.AppendLine(".insideboxshadowmaincolor {-webkit-box-shadow:inset 0px 0px 0px 1px rgba({0},0.15);-moz-box-shadow:inset 0px 0px 0px 1px rgba({0},0.15);box-shadow:inset 0px 0px 0px 1px rgba({0},0.15);}");
            #endregion
            // One pass replaces every {0} in the buffer; StringBuilder.Replace returns the same
            // instance, so the assignment keeps working on the same builder.
            stringBuilder = stringBuilder.Replace("{0}", strActualCCS);
            string strCCS = stringBuilder.ToString();
            // The body is written straight to the response as text/css, so it reaches the caller
            // exactly as built, with no result code attached.
            OutputToResponse(context, "text/css", strCCS); // main UI css
        }

        /// <summary>
        /// Emits a script of global variable declarations that carry the access point, user name
        /// and product-based titles. The three product strings all come from
        /// BrandingMgrBase.ProductName, so a product name of Files yields logintitle set to Log in
        /// to Files and logouttitle set to Logging out of Files.
        /// </summary>
        private static void HandleBrandingJS(HttpListenerContext context)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("var accesspoint=\"" + ClientCtrl.AccessPoint + "\";");
            sb.AppendLine("var username=\"" + ClientCtrl.SessionUserName + "\";");
            sb.AppendLine("var productname=\"" + BrandingMgrBase.ProductName + "\";");
            sb.AppendLine("var logintitle=\"Log in to " + BrandingMgrBase.ProductName + "\";");
            sb.AppendLine("var logouttitle=\"Logging out of " + BrandingMgrBase.ProductName + "\";");

            OutputToResponse(context, "text/javascript", sb.ToString());
        }

        /// <summary>
        /// Emits the session identifiers as global script variables. The accesspoint and username
        /// variables are declared with var both here and in branding.js, from the same properties,
        /// so on a page that loads both scripts the later one's values win.
        /// </summary>
        private static void HandleSessionJS(HttpListenerContext context)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("var accesspoint=\"" + ClientCtrl.AccessPoint + "\";");
            sb.AppendLine("var username=\"" + ClientCtrl.SessionUserName + "\";");
            sb.AppendLine("var instanceId=\"" + ClientCtrl.InstanceId + "\";");
            sb.AppendLine("var userId=\"" + ClientCtrl.SessionUserId + "\";");

            OutputToResponse(context, "text/javascript", sb.ToString());
        }

        /// <summary>
        /// Escapes double quotes and angle brackets as HTML entities and flattens line breaks to
        /// spaces; null becomes the empty string. Carriage returns are first turned into newlines
        /// so that one later replacement covers both kinds, which makes a\r\nb become a, two
        /// spaces, b.
        /// </summary>
        private static string SanitizeForOutput(string str)
        {
            if (str == null) return "";
            str = str.Replace("\"", "&quot;");
            str = str.Replace("\r", "\n");
            str = str.Replace("\n", " ");
            str = str.Replace("<", "&lt;");
            str = str.Replace(">", "&gt;");
            return str;
        }

        /// <summary>
        /// Writes a complete response body in one step. The string is encoded as UTF-8 and
        /// ContentLength64 is set from the byte count, not the character count, so text with
        /// multi-byte characters still matches its declared length. Headers must be set before the
        /// first write to OutputStream, which is why ContentType and the length come first. The
        /// status code stays at HttpListenerResponse's default of 200.
        /// </summary>
        public static void OutputToResponse(HttpListenerContext context, string mimeType, string str)
        {
            HttpListenerResponse response = context.Response;
            byte[] arrayOfBytes = Encoding.UTF8.GetBytes(str);
            response.ContentType = mimeType;
            response.ContentLength64 = arrayOfBytes.Length;
            Stream output = response.OutputStream;
            output.Write(arrayOfBytes, 0, arrayOfBytes.Length);
            // Closing the output stream finishes the response; after this call nothing more can be
            // written through the same context.
            output.Close();
        }
        #endregion

        /// <summary>
        /// Replies Success with a default WebError and reads nothing from the request; the next two
        /// handlers behave the same way.
        /// </summary>
        private static void HandleGetDashboardInfo(HttpListenerContext context)
        {
            LocalWebServer.SendResponse(context, WebResultCode.Success, (new WebError()).ToString());
        }

        private static void HandleGetDashboardStatusInfo(HttpListenerContext context)
        {
            LocalWebServer.SendResponse(context, WebResultCode.Success, (new WebError()).ToString());
        }

        private static void HandlePurgeCache(HttpListenerContext context)
        {
            LocalWebServer.SendResponse(context, WebResultCode.Success, (new WebError()).ToString());
        }

        /// <summary>
        /// Expects a JSON object with cloudName and folderPath; the pair goes to AttachedFolderMgr,
        /// and its WOSRESULT decides the reply. A body such as
        /// {"cloudName":"Docs","folderPath":"C:\\Docs"} ends either in Success with an empty
        /// message or in Fail carrying the manager's Reason.
        /// </summary>
        private static void HandleAddAttachedFolder(HttpListenerContext context)
        {
            WebError webErr = new WebError();
            try
            {
                HttpListenerRequest request = context.Request;
                // HasEntityBody is false for a request with no body; that case gets a fixed Fail
                // message instead of a parse attempt.
                if (request.HasEntityBody)
                {
                    JObject json = ParsePostData(request);
                    // A missing key makes the JObject indexer return null, so ToString throws
                    // NullReferenceException; the catch below turns that into a Fail reply with
                    // the exception's message.
                    string cloudPath = json["cloudName"].ToString();
                    string localPath = json["folderPath"].ToString();
                    GTrace.TraceI("[websvr]HandleAddAttachedFolder: " + cloudPath + "," + localPath);
                    WOSRESULT ret = AttachedFolderMgr.AddNewAttachedFoler(cloudPath, localPath);
                    if(ret.Success)
                    {
                        webErr.Message = "";
                        LocalWebServer.SendResponse(context, WebResultCode.Success, webErr.ToString());
                    }
                    else
                    {
                        webErr.Message = ret.Reason;
                        LocalWebServer.SendResponse(context, WebResultCode.Fail, webErr.ToString());
                    }
                }
                else 
                {
                    webErr.Message = "Missing folder name and path";
                    LocalWebServer.SendResponse(context, WebResultCode.Fail, webErr.ToString());
                }
            }
            catch (Exception e)
            {
                // Malformed JSON from ParsePostData also lands here, so every failure path replies
                // Fail with WebError.Message set.
                GTrace.TraceE("[websvr][HandleAddAttachedFolder]ex:" + e.ToString());
                webErr.Message = e.Message;
                LocalWebServer.SendResponse(context, WebResultCode.Fail, webErr.ToString());
            }
        }

        /// <summary>
        /// Returns the attached folders serialized as a JSON array, but answers an empty collection
        /// with a WebError that has an empty message instead of []. Nothing here is wrapped in try,
        /// so an exception from serialization propagates to whatever dispatched the request.
        /// </summary>
        private static void HandleGetAttachedFolders(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            if (AttachedFolderMgr.AttachedFolders.Count == 0)
            {
                GTrace.TraceI("[websvr]HandleGetAttachedFolders:empty");

                // MUST init this, otherwise the deserialization will error out on client
                WebError tmpWebErr = new WebError();
                tmpWebErr.Message = "";
                LocalWebServer.SendResponse(context, WebResultCode.Success, tmpWebErr.ToString());
                return;
            }
            // The manager's collection is serialized as is, so the JSON property names are those
            // of its element type.
            string jsonResponse = JsonConvert.SerializeObject(AttachedFolderMgr.AttachedFolders, Formatting.None);
            GTrace.TraceI("[websvr]HandleGetAttachedFolders:jsonResponse: " + jsonResponse);
            LocalWebServer.SendResponse(context, WebResultCode.Success, jsonResponse);
        }

        /// <summary>
        /// Detaches one folder named by the folderName key; unlike the add handler, it does not
        /// read cloudName. Both outcomes are logged with the name, and on failure the manager's
        /// Reason is logged and also returned as the message.
        /// </summary>
        private static void HandleDetachedFolder(HttpListenerContext context)
        {
            WebError webErr = new WebError();
            try
            {
                HttpListenerRequest request = context.Request;
                if (request.HasEntityBody)
                {
                    JObject json = ParsePostData(request);
                    string cloudPath = json["folderName"].ToString();
                    WOSRESULT ret = AttachedFolderMgr.DetachFolder(cloudPath);
                    if (ret.Success)
                    {
                        GTrace.TraceI("[websvr][HandleDetachedFolder]" + cloudPath + ", succeed");
                        webErr.Message = "";
                        LocalWebServer.SendResponse(context, WebResultCode.Success, webErr.ToString());
                    }
                    else
                    {
                        GTrace.TraceE("[websvr][HandleDetachedFolder]" + cloudPath + ", failed:" + ret.Reason);
                        webErr.Message = ret.Reason;
                        LocalWebServer.SendResponse(context, WebResultCode.Fail, webErr.ToString());
                    }
                }
                else
                {
                    webErr.Message = "Missing folder name";
                    LocalWebServer.SendResponse(context, WebResultCode.Fail, webErr.ToString());
                }
            }
            catch (Exception e)
            {
                GTrace.TraceE("[websvr][HandleDetachedFolder]ex:" + e.ToString());
                webErr.Message = e.Message;
                LocalWebServer.SendResponse(context, WebResultCode.Fail, webErr.ToString());
            }
        }
        /// <summary>
        /// Same flow as the detach handler, with the same folderName key, but the name goes to
        /// StopSyncAttachFolder.
        /// </summary>
        private static void HandleStopAttachedFolder(HttpListenerContext context)
        {
            WebError webErr = new WebError();
            try
            {
                HttpListenerRequest request = context.Request;
                if (request.HasEntityBody)
                {
                    JObject json = ParsePostData(request);
                    string cloudPath = json["folderName"].ToString();
                    WOSRESULT ret = AttachedFolderMgr.StopSyncAttachFolder(cloudPath);
                    if (ret.Success)
                    {
                        GTrace.TraceI("[websvr][HandleStopAttachedFolder]" + cloudPath + ", succeed");
                        webErr.Message = "";
                        LocalWebServer.SendResponse(context, WebResultCode.Success, webErr.ToString());
                    }
                    else
                    {
                        GTrace.TraceE("[websvr][HandleStopAttachedFolder]" + cloudPath + ", failed:" + ret.Reason);
                        webErr.Message = ret.Reason;
                        LocalWebServer.SendResponse(context, WebResultCode.Fail, webErr.ToString());
                    }
                }
                else
                {
                    webErr.Message = "Missing folder name";
                    LocalWebServer.SendResponse(context, WebResultCode.Fail, webErr.ToString());
                }
            }
            catch (Exception e)
            {
                GTrace.TraceE("[websvr][HandleStopAttachedFolder]ex:" + e.ToString());
                webErr.Message = e.Message;
                LocalWebServer.SendResponse(context, WebResultCode.Fail, webErr.ToString());
            }
        }

        /// <summary>
        /// This handler and the next three reply Success with a default WebError without reading
        /// the request.
        /// </summary>
        private static void HandleAddExcludedFolder(HttpListenerContext context)
        {
            LocalWebServer.SendResponse(context, WebResultCode.Success, (new WebError()).ToString());
        }
        private static void HandleGetExcludedFolders(HttpListenerContext context)
        {
            LocalWebServer.SendResponse(context, WebResultCode.Success, (new WebError()).ToString());
        }
        private static void HandleAddOfflineFolder(HttpListenerContext context)
        {
            LocalWebServer.SendResponse(context, WebResultCode.Success, (new WebError()).ToString());
        }
        private static void HandleGetOfflineFolders(HttpListenerContext context)
        {
            LocalWebServer.SendResponse(context, WebResultCode.Success, (new WebError()).ToString());
        }


        #region Global_UnLock
        /// <summary>
        /// Converts each CloudFileLock into a FileLock that carries the path, an icon code from the
        /// file extension and the lock age in whole minutes, then returns the list as JSON. A null
        /// or empty list gets a Success WebError with an empty message rather than []. The lock
        /// list is read before the try, so an exception from that property is not caught here.
        /// </summary>
        private static void HandleGetLockedFiles(HttpListenerContext context)
        {
            GTrace.TraceI("[websvr]HandleGetLockedFiles");
            HttpListenerRequest request = context.Request;
            List<CloudFileLock> list = CloudFileLockMgr.LockedFileList;
            WebError webErr = new WebError();
            try
            {
                if (list == null || list.Count == 0)
                {
                    webErr.Message = "";
                    LocalWebServer.SendResponse(context, WebResultCode.Success, webErr.ToString());
                }
                else
                {
                    // The reply is built from new FileLock objects, so its JSON shape follows
                    // FileLock rather than the members of CloudFileLock.
                    List<FileLock> lockList = new List<FileLock>();
                    foreach (CloudFileLock l in list)
                    {
                        FileLock fl = new FileLock();
                        fl.FileUri = l.CloudFilePath;
                        // Path.GetExtension keeps the leading dot, so report.docx hands .docx to
                        // FileIcon, and a path with no extension hands it the empty string.
                        FileIcon fi = new FileIcon(Path.GetExtension(fl.FileUri));
                        fl.FileExt = fi.IconCode;
                        // The cast truncates toward zero: a lock created 90.7 minutes ago reports
                        // 90, and anything under a minute old reports 0.
                        fl.LockedMinutesAgo = (int)(DateTime.Now - l.CreationTime).TotalMinutes;
                        lockList.Add(fl);
                    }
                    // Formatting.None keeps the JSON on one line, which is also the form written
                    // to the trace below.
                    string jsonResponse = JsonConvert.SerializeObject(lockList, Formatting.None);
                    GTrace.TraceI("[websvr][HandleGetLockedFiles]jsonResponse:" + jsonResponse);
                    LocalWebServer.SendResponse(context, WebResultCode.Success, jsonResponse);
                }
            }
            catch (Exception e)
            {
                GTrace.TraceE("[websvr][HandleGetLockedFiles]ex:" + e.ToString());
                webErr.Message = e.Message;
                LocalWebServer.SendResponse(context, WebResultCode.Fail, webErr.ToString());
            }
        }

        private static void HandleDeleteLock(HttpListenerContext context)
        {
            LocalWebServer.SendResponse(context, WebResultCode.Success, (new WebError()).ToString());
        }
        #endregion

        #region UnSync_File_Mgmt_Support
        /// <summary>
        /// Same shape as the locked-file list, built from PendingCheckInMgr. LockedMinutesAgo is
        /// not assigned here, so each entry carries whatever FileLock initializes it to. As in the
        /// locked-file handler, the manager call sits outside the try.
        /// </summary>
        private static void HandleGetPendingCheckinFiles(HttpListenerContext context)
        {
            GTrace.TraceI("[websvr]HandleGetPendingCheckinFiles");
            HttpListenerRequest request = context.Request;
            List<PendingCheckinFile> list = PendingCheckInMgr.GetAllPendingCheckinFiles();
            WebError webErr = new WebError();
            try
            {
                if (list == null || list.Count == 0)
                {
                    webErr.Message = "";
                    LocalWebServer.SendResponse(context, WebResultCode.Success, webErr.ToString());
                }
                else
                {
                    List<FileLock> lockList = new List<FileLock>();
                    foreach (PendingCheckinFile l in list)
                    {
                        FileLock fl = new FileLock();
                        fl.FileUri = l.FileUri;
                        FileIcon fi = new FileIcon(Path.GetExtension(fl.FileUri));
                        fl.FileExt = fi.IconCode;
                        lockList.Add(fl);
                    }
                    string jsonResponse = JsonConvert.SerializeObject(lockList, Formatting.None);
                    GTrace.TraceI("[websvr][HandleGetPendingCheckinFiles]jsonResponse:" + jsonResponse);
                    LocalWebServer.SendResponse(context, WebResultCode.Success, jsonResponse);
                }
            }
            catch (Exception e)
            {
                GTrace.TraceE("[websvr][HandleGetPendingCheckinFiles]ex:" + e.ToString());
                webErr.Message = e.Message;
                LocalWebServer.SendResponse(context, WebResultCode.Fail, webErr.ToString());
            }
        }

        /// <summary>
        /// Checks out the file named by the filePath key through PendingCheckInMgr. Replies follow
        /// the attached-folder pattern: an empty message on success, the manager's Reason on Fail,
        /// the exception message when parsing or the call throws, and a fixed message when there is
        /// no body.
        /// </summary>
        private static void HandleCheckOut(HttpListenerContext context)
        {
            WebError webErr = new WebError();
            try
            {
                HttpListenerRequest request = context.Request;
                if (request.HasEntityBody)
                {
                    JObject json = ParsePostData(request);
                    string fileName = json["filePath"].ToString();
                    WOSRESULT ret = PendingCheckInMgr.CheckoutFile(fileName);
                    if(ret.Success)
                    {
                        GTrace.TraceI("[websvr][HandleCheckOut] " + fileName + ", succeed");
                        webErr.Message = "";
                        LocalWebServer.SendResponse(context, WebResultCode.Success, webErr.ToString());
                    }
                    else
                    {
                        GTrace.TraceE("[websvr][HandleCheckOut] " + fileName + ", failed: " + ret.Reason);
                        webErr.Message = ret.Reason;
                        LocalWebServer.SendResponse(context, WebResultCode.Fail, webErr.ToString());
                    }
                }
                else
                {
                    webErr.Message = "Missing file name";
                    LocalWebServer.SendResponse(context, WebResultCode.Fail, webErr.ToString());
                }
            }
            catch (Exception e)
            {
                GTrace.TraceE("[websvr][HandleCheckOut]ex: " + e.ToString());
                webErr.Message = e.Message;
                LocalWebServer.SendResponse(context, WebResultCode.Fail, webErr.ToString());
            }
        }
        /// <summary>
        /// Mirror of the checkout handler, passing filePath to CheckinFile instead.
        /// </summary>
        private static void HandleCheckIn(HttpListenerContext context)
        {
            WebError webErr = new WebError();
            try
            {
                HttpListenerRequest request = context.Request;
                if (request.HasEntityBody)
                {
                    JObject json = ParsePostData(request);
                    string fileName = json["filePath"].ToString();
                    WOSRESULT ret = PendingCheckInMgr.CheckinFile(fileName);
                    if (ret.Success)
                    {
                        GTrace.TraceI("[websvr][HandleCheckIn] " + fileName + ", succeed");
                        webErr.Message = "";
                        LocalWebServer.SendResponse(context, WebResultCode.Success, webErr.ToString());
                    }
                    else
                    {
                        GTrace.TraceE("[websvr][HandleCheckIn] " + fileName + ", failed: " + ret.Reason);
                        webErr.Message = ret.Reason;
                        LocalWebServer.SendResponse(context, WebResultCode.Fail, webErr.ToString());
                    }
                }
                else
                {
                    webErr.Message = "Missing file name";
                    LocalWebServer.SendResponse(context, WebResultCode.Fail, webErr.ToString());
                }
            }
            catch (Exception e)
            {
                GTrace.TraceE("[websvr][HandleCheckIn]ex: " + e.ToString());
                webErr.Message = e.Message;
                LocalWebServer.SendResponse(context, WebResultCode.Fail, webErr.ToString());
            }
        }
        #endregion

        /// <summary>
        /// Reads the whole request body as text, decoded with the request's declared
        /// ContentEncoding, and parses it as one JSON object. The using blocks dispose the reader
        /// and the input stream, so the body can be read only once per request. JObject.Parse
        /// throws JsonReaderException for empty text and for JSON whose top level is not an object,
        /// such as [1,2].
        /// </summary>
        private static JObject ParsePostData(HttpListenerRequest request)
        {
            string postContent = "";
            using (System.IO.Stream body = request.InputStream)
            {
                using (System.IO.StreamReader reader = new System.IO.StreamReader(body, request.ContentEncoding))
                {
                    postContent = reader.ReadToEnd();
                }
            }
            JObject json = JObject.Parse(postContent);
            return json;
        }

        /// <summary>
        /// Saves one setting given as a JSON object with name and value keys. CanTrace is routed to
        /// the trace toggle, and every other name goes to ClientPolicySettings. The reply body is a
        /// default WebError in every outcome, so the caller learns the result only from the result
        /// code.
        /// </summary>
        private static void HandleSaveSetting(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            if (request.HasEntityBody)
            {
                JObject json = ParsePostData(request);
                string settingName = json["name"].ToString();
                // Trim applies to the value only, so a value sent as " 30 " is stored as 30, while
                // a padded name is passed on unchanged.
                string settingValue = json["value"].ToString().Trim();
                WebResultCode resCode = WebResultCode.Success;
                Result writeSettingResult = new Result();
                Trace.WriteLine("[cshell][websvr]HandleSaveSetting: json.name: " + settingName);
                Trace.WriteLine("[cshell][websvr]HandleSaveSetting: json.value: " + settingValue);
                // CanTrace is a special case and handled by client code
                if (settingName != "CanTrace")
                {
                    writeSettingResult = ClientPolicySettings.SetPolicySetting(settingName, settingValue);
                }
                else
                {
                    // The notice reads GTrace.mTraceEnabled after the toggle has run, so it
                    // reports the state now in effect; it is shown only when the toggle succeeded.
                    writeSettingResult = GTrace.ToggleDebugTrace(settingValue);
                    if (writeSettingResult.Success)
                    {
                        WebUICmdCenter.SysTrayNotify("Trace", "Debug traces " + (GTrace.mTraceEnabled ? "enabled" : "disabled"), true);
                    }
                }
                // A null Result is treated as a failure, just like one whose Success is false.
                if (writeSettingResult == null || (writeSettingResult != null && !writeSettingResult.Success))
                {
                    resCode = WebResultCode.Fail;
                }
                LocalWebServer.SendResponse(context, resCode, (new WebError()).ToString());
            }
        }

        /// <summary>
        /// Returns the device policy settings as a JSON array of NamedValue and appends a CanTrace
        /// entry. If GetDevicePolicySettings throws, the error is only logged and settings stays
        /// the MetaResult created above, so the reply then depends on whether that object's
        /// MetaList has entries. A null result takes the same early-return path as an empty list.
        /// </summary>
        private static void HandleGetSettings(HttpListenerContext context)
        {
            Trace.WriteLine("[cshell][websvr]HandleGetSettings");
            MetaResult settings = new MetaResult();
            try
            {
                settings = ClientPolicySettings.GetDevicePolicySettings();
            }
            catch (Exception e)
            {
                GTrace.TraceE("[cshell][websvr]HandleGetSettings:ex: " + e.ToString());
            }
            if (settings == null || settings.MetaList == null || settings.MetaList.Count == 0)
            {
                // A 0 sized settings is also used in the main UI case as a "loading" state, so we need to still send a success back to MMCUI here
                LocalWebServer.SendResponse(context, WebResultCode.Success, (new WebError()).ToString());
                return;
            }

            // Copying into a new list lets CanTrace be appended without adding it to the MetaList
            // held by the settings object.
            List<NamedValue> lstResponse = new List<NamedValue>();
            foreach (NamedValue policy in settings.MetaList)
            {
                lstResponse.Add(policy);
            }

            // We are adding a policy that exists just on device, not from cloud server
            NamedValue tracePolicy = new NamedValue("CanTrace", GTrace.IsTraceEnabled().ToString());
            // bool.ToString yields True or False with a capital letter. CanTrace is appended only
            // when the cloud list was non-empty, because the empty case returned earlier.
            lstResponse.Add(tracePolicy);

            String jsonResponse = JsonConvert.SerializeObject(lstResponse, Formatting.None);
            GTrace.TraceI("[websvr][HandleGetSettings]jsonResponse:" + jsonResponse);
            LocalWebServer.SendResponse(context, WebResultCode.Success, jsonResponse);
        }
        /// <summary>
        /// Returns all scheduled tasks as a JSON array. A null list from TaskScheduler is replaced
        /// with an empty one, so the reply is [] rather than null. Failures reply Fail with a
        /// WebError carrying the exception message.
        /// </summary>
        private static void HandleGetScheduledTasks(HttpListenerContext context)
        {
            long nStart = Environment.TickCount;
            try
            {
                List<WOSCheduledTask> tasks = TaskScheduler.GetScheduleTasks();
                if (tasks == null)
                    tasks = new List<WOSCheduledTask>();
                String jsonResponse = JsonConvert.SerializeObject(tasks, Formatting.None);
                GTrace.TraceI("[websvr][HandleGetScheduledTasks]jsonResponse:" + jsonResponse);
                LocalWebServer.SendResponse(context, WebResultCode.Success, jsonResponse);
            }
            catch (Exception e)
            {
                GTrace.TraceE("[websvr][HandleGetScheduledTasks][Full]" + e);
                LocalWebServer.SendResponse(context, WebResultCode.Fail, new WebError { Message = e.Message }.ToString());
            }
        }
        /// <summary>
        /// The whole raw body is the task id. It is read with StreamReader's default UTF-8 decoding
        /// rather than the request's ContentEncoding, and it is not trimmed, so a trailing newline
        /// from the sender becomes part of the id. Success replies with an empty WebError, failure
        /// with a fixed message.
        /// </summary>
        private static void HandleResumeScheduledTask(HttpListenerContext context)
        {
            WebError webErr = new WebError();   
            try
            {
                StreamReader reader = new StreamReader(context.Request.InputStream);
                string taskID = reader.ReadToEnd();
                GTrace.TraceI("[websvr]HandleResumeScheduledTask, taskID:" + taskID);
                WOSRESULT ret = TaskScheduler.ResumeScheduledTask(taskID);
                if (!ret.Success)
                {
                    GTrace.TraceI("[websvr]HandleResumeScheduledTask, failed");
                    webErr.Message = "Unable to resume sync";
                    LocalWebServer.SendResponse(context, WebResultCode.Fail, webErr.ToString());
                }
                else
                {
                    GTrace.TraceI("[websvr]HandleResumeScheduledTask, done");
                    webErr.Message = "";
                    LocalWebServer.SendResponse(context, WebResultCode.Success, webErr.ToString());
                }
            }
            catch (Exception e)
            {
                GTrace.TraceE("[websvr][HandleResumeScheduledTask]ex:" + e.ToString());
                webErr.Message = e.Message;
                LocalWebServer.SendResponse(context, WebResultCode.Fail, webErr.ToString());
            }
        }
        /// <summary>
        /// Takes the same raw-body task id as the resume handler and passes it to
        /// StartNowScheduledTask; on success the reply body is the empty string rather than a
        /// WebError.
        /// </summary>
        private static void HandleStartScheduledTask(HttpListenerContext context)
        {
            WebError webErr = new WebError();
            try
            {
                StreamReader reader = new StreamReader(context.Request.InputStream);
                string taskID = reader.ReadToEnd();
                GTrace.TraceI("[websvr]HandleStartScheduledTask, taskID:" + taskID);
                WOSRESULT ret = TaskScheduler.StartNowScheduledTask(taskID);
                if (!ret.Success)
                {
                    GTrace.TraceI("[websvr]HandleStartScheduledTask, failed");
                    webErr.Message = "Unable to pause sync";
                    LocalWebServer.SendResponse(context, WebResultCode.Fail, webErr.ToString());
                }
                else
                {
                    GTrace.TraceI("[websvr]HandleStartScheduledTask, done");
                    LocalWebServer.SendResponse(context, WebResultCode.Success, "");
                }
            }
            catch (Exception e)
            {
                GTrace.TraceE("[websvr][HandleStartScheduledTask]ex:" + e.ToString());
                webErr.Message = e.Message;
                LocalWebServer.SendResponse(context, WebResultCode.Fail, webErr.ToString());
            }
        }
        /// <summary>
        /// Same shape as the start handler but calls PauseScheduledTask; success again replies with
        /// an empty body.
        /// </summary>
        private static void HandlePauseScheduledTask(HttpListenerContext context)
        {
            WebError webErr = new WebError();
            try
            {
                StreamReader reader = new StreamReader(context.Request.InputStream);
                string taskID = reader.ReadToEnd();
                GTrace.TraceI("[websvr]HandlePauseScheduledTask, taskID:" + taskID);
                WOSRESULT ret = TaskScheduler.PauseScheduledTask(taskID);
                if (!ret.Success)
                {
                    GTrace.TraceI("[websvr]HandlePauseScheduledTask, failed");
                    webErr.Message = "Unable to pause sync";
                    LocalWebServer.SendResponse(context, WebResultCode.Fail, webErr.ToString());
                }
                else
                {
                    GTrace.TraceI("[websvr]HandlePauseScheduledTask, done");
                    LocalWebServer.SendResponse(context, WebResultCode.Success, "");
                }
            }
            catch (Exception e)
            {
                GTrace.TraceE("[websvr][HandlePauseScheduledTask]ex:" + e.ToString());
                webErr.Message = e.Message;
                LocalWebServer.SendResponse(context, WebResultCode.Fail, webErr.ToString());
            }
        }

        /// <summary>
        /// Collects the product name, user name, client version, storage usage and sync status into
        /// one GladClientSysInfo and returns it as JSON.
        /// </summary>
        private static void HandleSysInfo(HttpListenerContext context)
        {
            try
            {
                GladClientSysInfo sysInfo = new GladClientSysInfo();
                sysInfo.ProductName = BrandingMgrBase.ProductName;
                sysInfo.CurrentUserName = ClientCtrl.SessionUserName;
                sysInfo.ClientVer = ClientOSEnv.ClientVersion;

                // A quota of 0 is shown as Unlimited, so such a drive reads as the formatted used
                // size followed by /Unlimited; otherwise both sides go through FormatBytes.
                if (ClientFileSystem.DriveQuota == 0)
                    sysInfo.StorageQuota = CommonUtilsShared.FormatBytes(ClientFileSystem.DriveUsed) + "/Unlimited";
                else
                    sysInfo.StorageQuota = CommonUtilsShared.FormatBytes(ClientFileSystem.DriveUsed) + "/" + CommonUtilsShared.FormatBytes(ClientFileSystem.DriveQuota);

                // A missing sync TaskInfo reports the status unknown and not paused, instead of
                // failing the request.
                TaskInfo syncTaskInfo = TaskScheduler.GetSyncTaskInfo();
                if (syncTaskInfo == null)
                {
                    sysInfo.SyncTaskStatus = "unknown";
                    sysInfo.Paused = false;
                }
                else
                {
                    // The status text that reaches the caller ends up as Paused when the state is
                    // SyncTaskStatus.Paused, otherwise as the task's processed description when it
                    // has one, or else as Syncing.
                    sysInfo.SyncTaskStatus = syncTaskInfo.TaskState.ToString();
                    sysInfo.Paused = syncTaskInfo.TaskState == SyncTaskStatus.Paused;
                    if (sysInfo.Paused)
                        sysInfo.SyncTaskStatus = "Paused";
                    else
                    {
                        if (!string.IsNullOrEmpty(syncTaskInfo.TaskProcessedDesc))
                            sysInfo.SyncTaskStatus = syncTaskInfo.TaskProcessedDesc;
                        else
                            sysInfo.SyncTaskStatus = "Syncing";
                    }
                }
                string jsonResponse = JsonConvert.SerializeObject(sysInfo, Formatting.None);
                GTrace.TraceI("[websvr][HandleSysInfo]jsonResponse:" + jsonResponse);
                LocalWebServer.SendResponse(context, WebResultCode.Success, jsonResponse);
            }
            catch (Exception e)
            {
                GTrace.TraceE("[websvr][HandleSysInfo]ex:" + e.ToString());
                WebError webErr = new WebError();
                webErr.Message = e.Message;
                LocalWebServer.SendResponse(context, WebResultCode.Fail, webErr.ToString());
            }
        }

        /// <summary>
        /// Returns the sync TaskInfo serialized whole, so its public members define the JSON shape;
        /// a null TaskInfo replies Fail with a fixed message.
        /// </summary>
        private static void HandleGetSyncStatus(HttpListenerContext context)
        {
            GTrace.TraceI("[websvr]HandleGetSyncStatus");
            WebError webErr = new WebError();
            try
            {
                TaskInfo syncTaskInfo = TaskScheduler.GetSyncTaskInfo();
                if (syncTaskInfo == null)
                {
                    webErr.Message = "Unable to get sync task status";
                    GTrace.TraceI("[websvr][HandleGetSyncStatus]failed");
                    LocalWebServer.SendResponse(context, WebResultCode.Fail, webErr.ToString());
                }
                else
                {
                    string jsonResponse = JsonConvert.SerializeObject(syncTaskInfo, Formatting.None);
                    GTrace.TraceI("[websvr][HandleGetSyncStatus]jsonResponse:" + jsonResponse);
                    LocalWebServer.SendResponse(context, WebResultCode.Success, jsonResponse);
                }
            }
            catch (Exception e)
            {
                GTrace.TraceE("[websvr][HandleGetSyncStatus]ex:" + e.ToString());
                webErr.Message = e.Message;
                LocalWebServer.SendResponse(context, WebResultCode.Fail, webErr.ToString());
            }
        }
        /// <summary>
        /// Starts a sync run through ClientOSEnv.DeviceTaskScheduler rather than the static
        /// TaskScheduler used by the other handlers; success replies with the plain text done, not
        /// a WebError.
        /// </summary>
        private static void HandleStartNowSync(HttpListenerContext context)
        {
            GTrace.TraceI("[websvr]HandleStartNowSync");
            WebError webErr = new WebError();
            try
            {
                ClientOSEnv.DeviceTaskScheduler.StartNowSyncTask();
                GTrace.TraceI("[websvr][HandleStartNowSync]:done");
                LocalWebServer.SendResponse(context, WebResultCode.Success, "done");
            }
            catch (Exception e)
            {
                GTrace.TraceE("[websvr][HandleStartNowSync]ex:" + e.ToString());
                webErr.Message = e.Message;
                LocalWebServer.SendResponse(context, WebResultCode.Fail, webErr.ToString());
            }
        }

        /// <summary>
        /// Resumes sync through TaskScheduler.ResumeSync, whose bool result selects either Success
        /// with an empty WebError or Fail with a fixed message.
        /// </summary>
        private static void HandleResumeSync(HttpListenerContext context)
        {
            WebError webErr = new WebError();
            try
            {
                if (!TaskScheduler.ResumeSync())
                {
                    GTrace.TraceI("[websvr]HandleResumeSync, failed");
                    webErr.Message = "Unable to resume sync";
                    LocalWebServer.SendResponse(context, WebResultCode.Fail, webErr.ToString());
                }
                else
                {
                    GTrace.TraceI("[websvr]HandleResumeSync, done");
                    webErr.Message = "";
                    LocalWebServer.SendResponse(context, WebResultCode.Success, webErr.ToString());
                }
            }
            catch (Exception e)
            {
                GTrace.TraceE("[websvr][HandleResumeSync]ex:" + e.ToString());
                webErr.Message = e.Message;
                LocalWebServer.SendResponse(context, WebResultCode.Fail, webErr.ToString());
            }
        }

        /// <summary>
        /// Counterpart of the resume handler, calling TaskScheduler.PauseSync with the same reply
        /// shape.
        /// </summary>
        private static void HandlePasuSync(HttpListenerContext context)
        {
            WebError webErr = new WebError();
            try
            {
                if (!TaskScheduler.PauseSync())
                {
                    GTrace.TraceI("[websvr]HandlePasuSync, failed");
                    webErr.Message = "Unable to pause sync";
                    LocalWebServer.SendResponse(context, WebResultCode.Fail, webErr.ToString());
                }
                else
                {
                    GTrace.TraceI("[websvr]HandlePasuSync, done");
                    webErr.Message = "";
                    LocalWebServer.SendResponse(context, WebResultCode.Success, webErr.ToString());
                }
            }
            catch (Exception e)
            {
                GTrace.TraceE("[websvr][HandlePasuSync]ex:" + e.ToString());
                webErr.Message = e.Message;
                LocalWebServer.SendResponse(context, WebResultCode.Fail, webErr.ToString());
            }
        }

        /// <summary>
        /// Reports sub-task counts for one of the two system sync tasks, named by the raw body
        /// text. Error replies here are plain text: an unknown id gets Invalid Task ID, and the
        /// exception branch sends the full e.ToString() rather than a WebError.
        /// </summary>
        private static void HandleGetSubTasksSummary(HttpListenerContext context)
        {
            GTrace.TraceI("[websvr]HandleGetSubTasksSummary");
            try
            {
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;
                int runningTasksCount = 0;
                int pendingTasksCount = 0;
                int failedUploadCount = 0;
                int failedDownloadCount = 0;
                int cloudCopyFailedCount = 0;

                StreamReader reader = new StreamReader(request.InputStream);
                string taskID = reader.ReadToEnd();
                GTrace.TraceI("[websvr]HandleGetSubTasksSummary, taskID:" + taskID);

                // The comparison is exact and the body is not trimmed, so the id must arrive with
                // no surrounding whitespace to be accepted.
                if (taskID == TaskScheduler.SystemSyncTaskId || taskID == TaskScheduler.SystemSyncDownTaskId)
                {
                    int totalTasksCount = 0;
                    // GetTaskInfo fills the counts through its ref arguments; cloudCopyFailedCount
                    // and failedDownloadCount are not passed, so they are always reported as 0.
                    SubTaskMgr.GetTaskInfo(taskID, ref totalTasksCount, ref runningTasksCount, ref failedUploadCount, ref pendingTasksCount);
                    // The anonymous type's member names become the JSON keys exactly, as in
                    // {"runningTasksCount":2,"pendingTasksCount":5,...}, so renaming a member
                    // changes the reply format.
                    var summaryList = new
                    {
                        runningTasksCount = runningTasksCount,
                        pendingTasksCount = pendingTasksCount,
                        failedUploadCount = failedUploadCount,
                        cloudCopyFailedCount = cloudCopyFailedCount,
                        failedDownloadCount = failedDownloadCount,
                    };
                    string jsonResponse = JsonConvert.SerializeObject(summaryList, Formatting.None);
                    GTrace.TraceI("[websvr][HandleGetSubTasksSummary]jsonResponse:" + jsonResponse);
                    LocalWebServer.SendResponse(context, WebResultCode.Success, jsonResponse);
                }
                else
                {
                    GTrace.TraceI("[websvr][HandleGetSubTasksSummary]failed");
                    LocalWebServer.SendResponse(context, WebResultCode.Fail, "Invalid Task ID");
                }
            }
            catch (Exception e)
            {
                GTrace.TraceE("[HandleGetSubTasksSummary][ex]" + e.ToString());
                LocalWebServer.SendResponse(context, WebResultCode.Fail, e.ToString());
            }
        }
        /// <summary>
        /// Returns the running sub-tasks of the task named by the raw body. Unlike the pending and
        /// failed handlers, this one passes a null list to SerializeObject as is, which produces
        /// the text null.
        /// </summary>
        private static void HandleGetRunningSubTasks(HttpListenerContext context)
        {
            try
            {
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;

                StreamReader reader = new StreamReader(request.InputStream);
                string taskID = reader.ReadToEnd();
                GTrace.TraceI("[websvr]HandleGetRunningSubTasks, taskID:" + taskID);

                List<SubTask> taskList = SubTaskMgr.GetRunningTasks(taskID);

                string jsonResponse = JsonConvert.SerializeObject(taskList, Formatting.None);
                GTrace.TraceI("[websvr][HandleGetRunningSubTasks]jsonResponse:" + jsonResponse);
                LocalWebServer.SendResponse(context, WebResultCode.Success, jsonResponse);
            }
            catch (Exception e)
            {
                GTrace.TraceE("[HandleGetRunningSubTasks][ex]" + e.ToString());
                LocalWebServer.SendResponse(context, WebResultCode.Fail, e.ToString());
            }
        }
        /// <summary>
        /// Returns the pending sub-tasks for the raw-body task id; a null list becomes an empty
        /// one, so the reply is always a JSON array.
        /// </summary>
        private static void HandleGetPendingSubTasks(HttpListenerContext context)
        {
            try
            {
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;

                StreamReader reader = new StreamReader(request.InputStream);
                string taskID = reader.ReadToEnd();
                GTrace.TraceI("[websvr]HandleGetPendingSubTasks, taskID:" + taskID);
                List<SubTask> taskList = SubTaskMgr.GetPendingTasks(taskID);
                if (taskList == null)
                    taskList = new List<SubTask>();
                string jsonResponse = JsonConvert.SerializeObject(taskList, Formatting.None);
                GTrace.TraceI("[websvr][HandleGetPendingSubTasks]jsonResponse:" + jsonResponse);
                LocalWebServer.SendResponse(context, WebResultCode.Success, jsonResponse);
            }
            catch (Exception e)
            {
                GTrace.TraceE("[HandleGetPendingSubTasks][ex]" + e.ToString());
                LocalWebServer.SendResponse(context, WebResultCode.Fail, e.ToString());
            }
        }
        /// <summary>
        /// Same flow as the pending handler, reading failed sub-tasks from
        /// SubTaskMgr.GetFailedTasks.
        /// </summary>
        private static void HandleGetFailedSubTasks(HttpListenerContext context)
        {
            try
            {
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;

                StreamReader reader = new StreamReader(request.InputStream);
                string taskID = reader.ReadToEnd();
                GTrace.TraceI("[websvr]HandleGetFailedSubTasks, taskID:" + taskID);
                List<SubTask> taskList = SubTaskMgr.GetFailedTasks(taskID);
                if (taskList == null)
                    taskList = new List<SubTask>();
                string jsonResponse = JsonConvert.SerializeObject(taskList, Formatting.None);
                GTrace.TraceI("[websvr][HandleGetFailedSubTasks]jsonResponse:" + jsonResponse);
                LocalWebServer.SendResponse(context, WebResultCode.Success, jsonResponse);
            }
            catch (Exception e)
            {
                GTrace.TraceE("[HandleGetFailedSubTasks][ex]" + e.ToString());
                LocalWebServer.SendResponse(context, WebResultCode.Fail, e.ToString());
            }
        }

        /// <summary>
        /// Deletes one sub-task, given as a raw body holding a task id and an index separated by
        /// one newline. A body of abc\n3 splits into abc and 3 and calls DeleteSubTask with index
        /// 3. A trailing newline makes three parts and gets the reply Bad parameter.
        /// </summary>
        private static void HandleDeleteSubtask(HttpListenerContext context)
        {
            try
            {
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;

                StreamReader reader = new StreamReader(request.InputStream);
                string val = reader.ReadToEnd();
                GTrace.TraceI("[websvr]HandleDeleteSubtask, taskID:" + val);
                string[] parts = (val).Split('\n');
                if (parts.Length != 2)
                {
                    LocalWebServer.SendResponse(context, WebResultCode.Fail, "Bad parameter");
                    return;
                }
                string taskID = parts[0];
                // An index that is empty or not a number makes Convert.ToInt64 throw
                // FormatException, which the catch turns into Fail with the exception text.
                Int64 index = Convert.ToInt64(parts[1]);

                bool bret = SubTaskMgr.DeleteSubTask(taskID, index);
                if (bret)
                {
                    GTrace.TraceI("[websvr][HandleDeleteSubtask]:done");
                    LocalWebServer.SendResponse(context, WebResultCode.Success, "done");
                }
                else
                {
                    GTrace.TraceI("[websvr][HandleDeleteSubtask]:failed");
                    // The failure message echoes both raw parts, so the caller can see which id
                    // and index were refused.
                    LocalWebServer.SendResponse(context, WebResultCode.Fail, "Cannot delete sub-task " + parts[0] + " at index " + parts[1]);
                }
            }
            catch (Exception e)
            {
                GTrace.TraceE("[HandleDeleteSubtask][ex]" + e.ToString());
                LocalWebServer.SendResponse(context, WebResultCode.Fail, e.ToString());
            }
        }
    }
}
