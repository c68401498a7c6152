using System;

namespace PelleNex
{
    // the UI's icon code of a file, by its extension
    public class FileIcon
    {
        public string IconCode { get; private set; }

        public FileIcon(string Ext)
        {
            string e = String.IsNullOrEmpty(Ext) ? "" : Ext.TrimStart('.').ToLowerInvariant();
            switch (e)
            {
                case "doc": case "docx": case "rtf": IconCode = "word"; break;
                case "xls": case "xlsx": case "csv": IconCode = "excel"; break;
                case "ppt": case "pptx": IconCode = "powerpoint"; break;
                case "pdf": IconCode = "pdf"; break;
                case "txt": case "log": case "md": IconCode = "text"; break;
                case "jpg": case "jpeg": case "png": case "gif": case "bmp": IconCode = "image"; break;
                case "mp3": case "wav": case "m4a": IconCode = "audio"; break;
                case "mp4": case "mov": case "avi": IconCode = "video"; break;
                case "zip": case "rar": case "7z": case "gz": IconCode = "archive"; break;
                case "dwg": case "dxf": IconCode = "cad"; break;
                default: IconCode = "file"; break;
            }
        }
    }
}
