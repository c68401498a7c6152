using System;

namespace PelleNex
{
    /*
     * One step of a scheduled task (an upload, a folder to create, a local change to apply, ...), as SubtaskTable
     * keeps it: TaskName says what to do, Para1-3 with what (see SubTaskHandlers), TaskState is a SyncTaskStatus value.
     */
    public class SubTask
    {
        public long Index { get; set; }
        public string TaskName { get; set; }
        public string Para1 { get; set; }
        public string Para2 { get; set; }
        public string Para3 { get; set; }
        public long TotalSize { get; set; }
        public DateTime CreateTime { get; set; }
        public int TaskState { get; set; }
        public string Reason { get; set; }

        public static string GetTaskIcon(string TaskName)
        {
            switch ((TaskName ?? "").ToUpperInvariant())
            {
                case "PUT": return "upload";
                case "DOWNLOAD": return "download";
                case "MKDIR":
                case "LOCALCREATEFOLDER": return "newfolder";
                case "DELETEFILE":
                case "DELETEFOLDER":
                case "LOCALDELETE":
                case "LOCALDELETEFOLDER": return "delete";
                case "MOVEFILE":
                case "MOVEFOLDER":
                case "LOCALMOVEFOLDERFILES": return "move";
                case "LOCALRENAMEFILE":
                case "LOCALRENAMEFOLDER": return "rename";
                case "LOCALCOPYFOLDERFILES": return "copy";
                default: return "task";
            }
        }

        public static string GetTaskDisplayName(string TaskName)
        {
            switch ((TaskName ?? "").ToUpperInvariant())
            {
                case "PUT": return "Upload";
                case "DOWNLOAD": return "Download";
                case "MKDIR": return "Create Folder";
                case "DELETEFILE": return "Delete File";
                case "DELETEFOLDER": return "Delete Folder";
                case "MOVEFILE": return "Move File";
                case "MOVEFOLDER": return "Move Folder";
                case "LOCALCREATEFOLDER": return "Create Local Folder";
                case "LOCALDELETE": return "Delete Local File";
                case "LOCALDELETEFOLDER": return "Delete Local Folder";
                case "LOCALRENAMEFILE": return "Rename Local File";
                case "LOCALRENAMEFOLDER": return "Rename Local Folder";
                case "LOCALMOVEFOLDERFILES": return "Move Local Folder";
                case "LOCALCOPYFOLDERFILES": return "Copy Local Folder";
                default: return TaskName ?? "";
            }
        }
    }
}
